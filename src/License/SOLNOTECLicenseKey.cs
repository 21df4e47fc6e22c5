/*
 * Derives a license key from a file name and a MAC address. The name and MAC are upper-cased,
 * joined by "MAC", encoded as UTF-16 little-endian and hashed with CPLLCMD5.computeHex. The first
 * 28 characters of the result become seven dash-separated groups of four. MAC reads the MAC of
 * Ethernet adapter 0 for this.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseKey
    {
        public static Action<string>				onConsole;
        public static Action<string, Exception>		onException;

        public static string MAC()
        {
            onConsole?.Invoke("SOLNOTECLicenseKey.MAC");
            try
            {
                // A null result becomes an empty string. An empty MAC is returned as it is, after
                // a console note.
                string		Mac = (CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? string.Empty).Trim().ToUpperInvariant();
                if (Mac == string.Empty)
                    onConsole?.Invoke("SOLNOTEC failed to obtain the MAC.");
                return Mac;
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseKey.MAC", exception);
                return string.Empty;
            }
        }

        /// <summary>
        /// The key for a file name and a MAC.
        /// </summary>
        public static string getKey(string dll, string mac)
        {
            onConsole?.Invoke("SOLNOTECLicenseKey.getKey/" + dll);
            try
            {
                // Any failure gives an empty string, for example a null name or MAC, or a hash
                // shorter than 28 characters.
                return generateKey(computeMd5Hash(dll, mac));
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseKey.getKey", exception);
            }
            return string.Empty;
        }

        private static string computeMd5Hash(string name, string mac)
        {
            onConsole?.Invoke("SOLNOTECLicenseKey.computeMd5Hash/" + name);
            string		Text = name.ToUpperInvariant() + "MAC" + mac.ToUpperInvariant();
            Encoder		Encoder = Encoding.Unicode.GetEncoder();
            // Encoding.Unicode uses two bytes per UTF-16 char, so this buffer fits the text
            // exactly.
            byte[]		Buffer = new byte[Text.Length * 2];
            Encoder.GetBytes(Text.ToCharArray(), 0, Text.Length, Buffer, 0, true);
            return SOLNOTEC.Support.CPLLCMD5.computeHex(Buffer, true);
        }

        private static string generateKey(string hash)
        {
            onConsole?.Invoke("SOLNOTECLicenseKey.generateKey");
            StringBuilder	Builder = new StringBuilder();
            // Each pass copies four characters. After characters 24..27, j reaches 28 and the loop
            // stops without a dash. The key is therefore 28 hash characters plus 6 dashes, 34 in
            // all.
            for (int i = 0; i < 28; i += 4)
            {
                int		j = 0;
                for (j = i; j < 4 + i; j++)
                    Builder.Append(hash[j]);
                if (j == 28)
                    break;
                else
                    Builder.Append('-');
            }
            return Builder.ToString();
        }
    }
}
