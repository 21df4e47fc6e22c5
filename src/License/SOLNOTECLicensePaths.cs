/*
 * Holds the constants shared by the license code. They cover the folders under cRoot where flags
 * live, the fixed flag names, the bundle list and prefix, and the markers and separator used
 * inside license entry names.
 */
namespace SOLNOTEC.License
{
    public static class SOLNOTECLicensePaths
    {
        public const string		cBundlePrefix = "SOLNOTEC.SOLNOTEC.";
        public const string		cToolkit = "Toolkit";
        public static readonly string[]	cBundles = { "Toolkit" };
        public const string		cRoot = "/user/Data/ThirdParty/SOLNOTEC";
        public const string		cExtensions = cRoot + "/extensions";
        public const string		cForce = cRoot + "/force";
        public const string		cDebug = cRoot + "/debug";
        public const string		cDevelopment = "SOLNOTEC.Development.flag";

        /// <summary>
        /// The SKU of a license for the whole site.
        /// </summary>
        public const string		cSiteSku = "SOLNOTEC.SOLNOTEC.Site";
        public const string		cAll = "ALL";
        /// <summary>
        /// parse splits entry names on this character. fileKey, fileId and fileVersion keep it out
        /// of their fields, but a SKU is not filtered.
        /// </summary>
        public const char		cSep = '~';
        public const string		cBadKey = "INVALID-KEY";
        public const string		cNoKey = "NO-KEY";
        public const string		cFreeKey = "FREE";
    }
}
