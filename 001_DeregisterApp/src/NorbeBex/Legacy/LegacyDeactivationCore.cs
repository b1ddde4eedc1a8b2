/*
 * Filters licence files by product code, version and purchase, fingerprints them with SHA-256, and
 * drives a per-purchase deactivate-then-delete sequence through callbacks supplied by the caller.
 * LegacyHttp builds and sends the HTTPS form POST for the server call, turning non-200 statuses,
 * transport errors and empty replies into IOException. A file is deleted only after its purchase
 * was confirmed and only if its digest still matches the one recorded when it was read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace NorbeBex.Legacy {
    internal sealed class LegacyLicense {
        internal string Path;
        internal string Purchase;
        internal string Digest;
        internal bool Common;
    }

    internal static class LegacyLicenses {
        private static readonly HashSet<string> Products = new HashSet<string>(StringComparer.Ordinal) {
            "FC_AE_PLUGIN_WIN_PRO",
            "FC_AE_PLUGIN_OSX_PRO",
            "FC_OFX_WIN",
            "FC_OFX_MAC",
            "FC_MC_WIN",
            "FC_MC_MAC",
            "FC_STAND_ALONE_PRO",
            "FC_BUNDLE"
        };

        internal static bool KnownProduct(string product) { return product != null && Products.Contains(product); }

        /// <summary>
        /// The version must parse through LicenseVersion and lie strictly between 0 and 3, so 2.9
        /// passes while 3 or 0 fails; a blank purchase or one of exactly 0 is rejected.
        /// </summary>
        internal static bool Eligible(string product, string version, string purchase) {
            decimal value;
            return KnownProduct(product) && LicenseVersion.TryParse(version, out value) && value > 0 && value < 3
                && !string.IsNullOrWhiteSpace(purchase) && purchase != "0";
        }

        /// <summary>
        /// Returns 64 uppercase hex characters without dashes, the same form kept in
        /// LegacyLicense.Digest.
        /// </summary>
        internal static string Digest(string path) {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// Before each delete the file is checked for existence and unchanged digest. An empty list
        /// throws before either callback runs.
        /// </summary>
        internal static void Deactivate(
            IEnumerable<LegacyLicense> licenses,
            Action<string> deactivate,
            Action<LegacyLicense> delete
        ) {
            var found = licenses.ToList();
            if (found.Count == 0) throw new Exception("No supported legacy NorbeBex licenses were found.");
            foreach (var byPurchase in found.GroupBy(item => item.Purchase)) {
                deactivate(byPurchase.Key);
                foreach (var license in byPurchase) {
                    if (!File.Exists(license.Path) || Digest(license.Path) != license.Digest)
                        throw new Exception("A license changed during deregistration. It was left untouched; please retry.");
                    delete(license);
                }
            }
        }
    }

    internal static class LicenseVersion {
        /// <summary>
        /// Each dot-separated part must be a non-empty run of ASCII digits, and only the first two
        /// parts are kept: 2.5.1 becomes 2.5, while 1., -1 and 2.x fail.
        /// </summary>
        internal static bool TryParse(string text, out decimal value) {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var parts = text.Trim().Split('.');
            foreach (var part in parts) {
                if (part.Length == 0) return false;
                foreach (var ch in part) if (ch < '0' || ch > '9') return false;
            }
            var normalised = parts[0] + (parts.Length > 1 ? "." + parts[1] : "");
            return decimal.TryParse(normalised, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
        }
    }

    internal static class LegacyHttp {
        internal static string EncodeFormValue(string value) {
            // Null becomes empty, and ~ and : are restored after escaping: a:b c encodes to
            // a:b%20c.
            return Uri.EscapeDataString(value ?? "").Replace("%7E", "~").Replace("%3A", ":");
        }

        internal static HttpWebRequest CreateRequest(string endpoint, string body) {
            var uri = new Uri(endpoint);
            if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
                throw new ArgumentException("Registration requires an HTTPS URL.");
            // Honour workstation TLS policy rather than forcing TLS 1.2 on older systems.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
            request.Accept = "application/xml, text/xml, */*";
            request.UserAgent = "NorbeBex-Legacy/3.1";
            // A 3xx reply is not followed, and since it is not 200, RequireSuccess rejects it.
            request.AllowAutoRedirect = false;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            // The UTF-8 byte count matches exactly the bytes Post writes.
            request.ContentLength = Encoding.UTF8.GetByteCount(body);
            return request;
        }

        internal static void RequireSuccess(HttpStatusCode status) {
            if (status != HttpStatusCode.OK)
                throw new IOException("Registration server returned HTTP " + (int)status + ". Please try again or contact support@deregister.example.");
        }

        internal static string Post(string endpoint, string body) {
            var request = CreateRequest(endpoint, body);
            var bytes = Encoding.UTF8.GetBytes(body);
            try {
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    RequireSuccess(response.StatusCode);
                    // Invalid UTF-8 throws instead of being replaced, and a blank body counts as
                    // failure.
                    using (var reader = new StreamReader(response.GetResponseStream(), new UTF8Encoding(false, true))) {
                        var text = reader.ReadToEnd();
                        if (String.IsNullOrWhiteSpace(text))
                            throw new IOException("Registration server returned an empty response.");
                        return text;
                    }
                }
            } catch (WebException ex) {
                // An HTTP error status arrives as a WebException with a response, which
                // RequireSuccess turns into an IOException naming the status; without a response,
                // the transport error is wrapped.
                using (var response = ex.Response as HttpWebResponse) if (response != null) RequireSuccess(response.StatusCode);
                throw new IOException("Unable to contact the registration server over HTTPS. " + ex.Message, ex);
            }
        }
    }
}
