using System;
using System.IO;
using System.Net;
using Xunit;

namespace NorbeBex.Legacy.Tests {
    public class LegacyHttpTests {
        [Fact]
        public void EncodeFormValueEscapesAllButTildeAndColon() {
            Assert.Equal("a%20b~c:d%26e%3D%2B", LegacyHttp.EncodeFormValue("a b~c:d&e=+"));
            Assert.Equal("", LegacyHttp.EncodeFormValue(null));
        }

        [Theory]
        [InlineData("http://license-server.example/version.aspx")]
        [InlineData("https://user:secret@license-server.example/version.aspx")]
        public void PlainHttpAndCredentialUrlsAreRefused(string endpoint) {
            Assert.Throws<ArgumentException>(() => LegacyHttp.Post(endpoint, "payment_id=1"));
        }

        [Fact]
        public void OnlyStatusOkIsASuccess() {
            LegacyHttp.RequireSuccess(HttpStatusCode.OK);
            var error = Assert.Throws<IOException>(() => LegacyHttp.RequireSuccess(HttpStatusCode.Found));
            Assert.Contains("HTTP 302", error.Message);
        }

        [Fact]
        public void UnreachableServerIsAnIOException() {
            var error = Assert.Throws<IOException>(() => LegacyHttp.Post("https://localhost:1/version.aspx", "payment_id=1"));
            Assert.StartsWith("Unable to contact the registration server", error.Message);
        }
    }
}
