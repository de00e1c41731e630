// Stand-in for the vendor's license verification, which needs the vendor's key that this repo does
// not hold: it refuses every license.
namespace Dalrilor.Utilities
{
    /// <summary>
    /// Verifies a license's text.
    /// </summary>
    public static class LicenseVerifier
    {
        /// <summary>
        /// Always false: without the vendor's key no license can be verified.
        /// </summary>
        public static bool Verify(string license)
        {
            return false;
        }
    }
}
