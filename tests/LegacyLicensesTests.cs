using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace NorbeBex.Legacy.Tests {
    public sealed class LegacyLicensesTests : IDisposable {
        private readonly string dir = Directory.CreateTempSubdirectory("legacy-licenses-").FullName;

        public void Dispose() { Directory.Delete(dir, true); }

        private LegacyLicense License(string product, string purchase) {
            var path = Path.Combine(dir, product + ".fkv");
            File.WriteAllText(path, "<software_id>" + product + "</software_id><notification>" + purchase + "</notification>");
            return new LegacyLicense { Path = path, Purchase = purchase, Digest = LegacyLicenses.Digest(path) };
        }

        [Fact]
        public void DeactivatesEachPurchaseBeforeDeletingItsFiles() {
            var licenses = new[] { License("FC_OFX_WIN", "P1"), License("FC_MC_WIN", "P2"), License("FC_BUNDLE", "P1") };
            var steps = new List<string>();

            LegacyLicenses.Deactivate(licenses,
                purchase => steps.Add("deactivate " + purchase),
                license => { steps.Add("delete " + Path.GetFileName(license.Path)); File.Delete(license.Path); });

            Assert.Equal(new[] {
                "deactivate P1", "delete FC_OFX_WIN.fkv", "delete FC_BUNDLE.fkv",
                "deactivate P2", "delete FC_MC_WIN.fkv"
            }, steps);
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void NoLicensesThrowsBeforeAnyCallback() {
            var called = false;
            var error = Assert.Throws<Exception>(() =>
                LegacyLicenses.Deactivate(new LegacyLicense[0], _ => called = true, _ => called = true));
            Assert.Contains("No supported legacy", error.Message);
            Assert.False(called);
        }

        [Fact]
        public void ChangedOrMissingLicenseStopsTheRunAndLaterFilesStay() {
            var first = License("FC_OFX_WIN", "P1");
            var changed = License("FC_OFX_MAC", "P2");
            var later = License("FC_MC_MAC", "P3");
            File.AppendAllText(changed.Path, "!");
            var deactivated = new List<string>();

            var error = Assert.Throws<Exception>(() => LegacyLicenses.Deactivate(new[] { first, changed, later },
                deactivated.Add, license => File.Delete(license.Path)));

            Assert.Contains("changed during deregistration", error.Message);
            Assert.Equal(new[] { "P1", "P2" }, deactivated);
            Assert.False(File.Exists(first.Path));
            Assert.True(File.Exists(changed.Path));
            Assert.True(File.Exists(later.Path));

            File.Delete(later.Path);
            Assert.Throws<Exception>(() => LegacyLicenses.Deactivate(new[] { later }, _ => { }, _ => { }));
        }

        [Fact]
        public void DigestIsUppercaseHexSha256OfTheFile() {
            var path = Path.Combine(dir, "a.fkv");
            File.WriteAllText(path, "licence");
            var expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("licence")));

            Assert.Equal(expected, LegacyLicenses.Digest(path));
            Assert.Matches("^[0-9A-F]{64}$", LegacyLicenses.Digest(path));
        }

        [Fact]
        public void KnownProductIsOrdinalAndNeverNull() {
            Assert.True(LegacyLicenses.KnownProduct("FC_STAND_ALONE_PRO"));
            Assert.False(LegacyLicenses.KnownProduct("fc_stand_alone_pro"));
            Assert.False(LegacyLicenses.KnownProduct("FC_OTHER"));
            Assert.False(LegacyLicenses.KnownProduct(null));
        }

        [Theory]
        [InlineData("FC_OFX_WIN", "2.5", "P1", true)]
        [InlineData("FC_OFX_WIN", "3.0", "P1", false)]
        [InlineData("FC_OFX_WIN", "0", "P1", false)]
        [InlineData("FC_OFX_WIN", "2.5", " ", false)]
        [InlineData("FC_OFX_WIN", "2.5", "0", false)]
        [InlineData("FC_UNKNOWN", "2.5", "P1", false)]
        public void EligibleNeedsKnownProductVersionBelowThreeAndAPurchase(string product, string version, string purchase, bool eligible) {
            Assert.Equal(eligible, LegacyLicenses.Eligible(product, version, purchase));
        }

        [Theory]
        [InlineData("2.5.9", true, 2.5)]
        [InlineData(" 1 ", true, 1)]
        [InlineData("2..1", false, 0)]
        [InlineData("1e2", false, 0)]
        [InlineData("", false, 0)]
        public void LicenseVersionTakesDigitsAndTheFirstTwoParts(string text, bool parsed, double expected) {
            decimal value;
            Assert.Equal(parsed, LicenseVersion.TryParse(text, out value));
            Assert.Equal((decimal)expected, value);
        }
    }
}
