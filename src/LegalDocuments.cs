/*
 * Supplies the terms-of-use and privacy texts. The async methods fetch the portal page through
 * PortalClient.FetchLegalAsync and fall back to a copy read from a resources/legal folder, which
 * in turn falls back to a fixed message when no file is found.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace TorroRel
{
    internal static class LegalDocuments
    {
        public static string EmbeddedTerms() => ReadEmbedded("device-terms-of-use.txt");
        public static string EmbeddedPrivacy() => ReadEmbedded("privacy-policy.txt");

        /// <summary>
        /// The local copy is read before the request starts, because it is passed in as the
        /// fallback argument.
        /// </summary>
        public static async Task<string> TermsAsync() =>
            await PortalClient.FetchLegalAsync("https://vpn-portal.example/legal/device-terms-of-use", EmbeddedTerms());

        public static async Task<string> PrivacyAsync() =>
            await PortalClient.FetchLegalAsync("https://vpn-portal.example/legal/privacy-policy", EmbeddedPrivacy());

        static string ReadEmbedded(string fileName)
        {
            // Candidate folders are probed in order: the application base directory first, then
            // the assembly's directory. The first one holding the file wins.
            var roots = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "resources", "legal"),
                Path.Combine(Path.GetDirectoryName(typeof(LegalDocuments).Assembly.Location) ?? "", "resources", "legal"),
            };
            foreach (var root in roots)
            {
                var path = Path.Combine(root, fileName);
                if (File.Exists(path))
                    return File.ReadAllText(path);
            }
            return "Official Mivizo legal text could not be loaded. Try again later.";
        }
    }
}
