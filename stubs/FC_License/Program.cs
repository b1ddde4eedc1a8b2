// Stand-in for the licence helper FC_License.exe, which both apps run from their own folder. It packs
// licence files as gzip of their text, deletes licence files only with their right digest and
// prepares the machine-wide licence folder. It has no key algorithm: --validate answers FAIL for
// every key, so the licence check stays in force. Failures exit negative with the reason on
// standard output.
using System;
using System.IO;
using System.IO.Compression;
using NorbeBex.Legacy;

namespace FC_License {
    internal static class Program {
        private static readonly string LicenseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelviNia", "Licenses");

        private static int Main(string[] args) {
            try {
                switch (args.Length > 0 ? args[0] : "") {
                    case "--unzip":
                        using (var input = new GZipStream(File.OpenRead(args[1]), CompressionMode.Decompress))
                        using (var output = Console.OpenStandardOutput()) input.CopyTo(output);
                        return 0;
                    case "--zip":
                        using (var input = File.OpenRead(args[2]))
                        using (var output = new GZipStream(File.Create(args[1]), CompressionMode.Compress)) input.CopyTo(output);
                        return 0;
                    case "--validate":
                        if (!File.Exists(args[1])) throw new FileNotFoundException("No such file: " + args[1]);
                        Console.Write("FAIL");
                        return 0;
                    case "--delete-if":
                        return DeleteIf(Path.Combine(LicenseDir, args[1]), args[2]);
                    case "--delete-path-if":
                        return DeleteIf(args[1], args[2]);
                    case "--prepare-license-dir":
                        Directory.CreateDirectory(LicenseDir);
                        return Directory.Exists(LicenseDir) ? 0 : -1;
                }
                Console.Write("Unknown command.");
            } catch (Exception ex) {
                Console.Write(ex.Message);
            }
            return -1;
        }

        private static int DeleteIf(string path, string digest) {
            if (!File.Exists(path) || LegacyLicenses.Digest(path) != digest) {
                Console.Write("The license is missing or does not match its digest.");
                return -1;
            }
            File.Delete(path);
            return 0;
        }
    }
}
