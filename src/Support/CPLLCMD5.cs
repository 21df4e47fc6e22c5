using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    public static class CPLLCMD5
    {
        /// <summary>
        /// The MD5 of data as hex, in upper case when asked.
        /// </summary>
        public static string computeHex(byte[] data, bool upper)
        {
            string	Hex = System.Convert.ToHexString(MD5.HashData(data));
            return upper ? Hex : Hex.ToLowerInvariant();
        }
    }
}
