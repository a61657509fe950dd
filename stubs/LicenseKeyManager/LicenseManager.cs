// Stand-in for the maker's licence library, which no registry serves.
// It refuses every licence: no key, file, setting or date makes it pass.
namespace LicenseKeyManager
{
    using System.IO;

    /// <summary>
    /// Licence check of one licence file
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Path of the licence file
        /// </summary>
        private readonly string licensePath;

        public LicenseManager(string licensePath)
        {
            this.licensePath = licensePath;
        }

        /// <summary>
        /// Always false; the message says why
        /// </summary>
        public bool IsValidLicense(string version, out string message)
        {
            if (!File.Exists(this.licensePath))
            {
                message = "Licence file not found: " + this.licensePath;
            }
            else
            {
                message = "The licence for version " + version + " can't be verified: this build has only a stand-in of the licence library.";
            }

            return false;
        }
    }
}
