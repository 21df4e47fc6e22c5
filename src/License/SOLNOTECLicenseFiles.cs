/*
 * Names, writes, lists and reads empty flag files kept under the SOLNOTEC data folders, where the
 * file name itself carries the data. A license entry name joins a key, a SKU and optional device
 * id, version and bundle with '~'. entryName, freeName, siteName and bundleName build these names
 * through composeName, parse splits them back, and list parses every file in a folder. The class
 * also reads a module's embedded Version.cs resource for its version and license setting. File
 * errors are reported through onException and turned into an empty or false result instead of
 * being thrown.
 */
using System;
using System.IO;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string>				onConsole;
        public static Action<string, Exception>		onException;

        /// <summary>
        /// Create the three folders the license files are kept in.
        /// </summary>
        public static void ensureDirs()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.ensureDirs");
            try
            {
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cRoot);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cExtensions);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.ensureDirs", exception);
            }
        }

        /// <summary>
        /// Remove every flag in a folder.
        /// </summary>
        public static void clearFolder(string folder)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.clearFolder/" + folder);
            try
            {
                // delete catches its own errors, so one file that cannot be removed does not stop
                // the rest.
                foreach (string Name in SOLNOTECFile.List(folder, "*"))
                    delete(folder, Name);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.clearFolder", exception);
            }
        }

        /// <summary>
        /// The name a found key is kept under, with the device id, version and bundle
        /// it was found with.
        /// </summary>
        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.entryName/" + sku + "/" + id + "/" + version + "/" + bundle);
            // The key is normalised by fileKey first, so a missing key becomes cNoKey and a
            // malformed one becomes cBadKey.
            return composeName(fileKey(key), sku, id, version, bundle);
        }

        /// <summary>
        /// The name a found key is kept under, the key first and the parts separated
        /// by '~'.
        /// </summary>
        private static string composeName(string key, string sku, string id, string version, string bundle)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.entryName/" + sku + "/" + id + "/" + version + "/" + bundle);
            // Fields can be left off only at the end. A later field forces earlier empty ones in,
            // so key "AB12", SKU "X", no id and version "1.2" give "AB12~X~~1.2".
            string	Name = key + SOLNOTECLicensePaths.cSep.ToString() + sku;
            string	Id = fileId(id);
            string	Version = fileVersion(version);
            string	Bundle = isBundle(bundle) ? bundle : string.Empty;
            // A bundle not listed in cBundles is dropped, and the name then ends at the version or
            // earlier.
            if (Bundle != string.Empty)
                return Name + SOLNOTECLicensePaths.cSep + Id + SOLNOTECLicensePaths.cSep + Version + SOLNOTECLicensePaths.cSep + Bundle;
            if (Version != string.Empty)
                return Name + SOLNOTECLicensePaths.cSep + Id + SOLNOTECLicensePaths.cSep + Version;
            if (Id != string.Empty)
                return Name + SOLNOTECLicensePaths.cSep + Id;
            return Name;
        }

        /// <summary>
        /// The digits and dots of a version, the only characters it carries into a
        /// file name, capped at sixteen.
        /// </summary>
        public static string fileVersion(string version)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileVersion");
            string	Digits = string.Empty;
            string	Text = (version ?? string.Empty).Trim();
            for (int i = 0; i < Text.Length; i++)
            {
                char	C = Text[i];
                // Stops after sixteen characters are kept: "v1.2.3-beta" gives "1.2.3".
                if (Digits.Length == 16)
                    break;
                if (C == '.' || (C >= '0' && C <= '9'))
                    Digits += C.ToString();
            }
            return Digits;
        }

        /// <summary>
        /// The letters and digits of a device id, the only characters it carries into
        /// a file name, capped at thirty-two.
        /// </summary>
        public static string fileId(string id)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileId");
            string	Chars = string.Empty;
            string	Text = (id ?? string.Empty).Trim();
            for (int i = 0; i < Text.Length; i++)
            {
                char	C = Text[i];
                if (Chars.Length == 32)
                    break;
                // Only ASCII letters and digits are kept, with case unchanged: "00:10:7F:ab" gives
                // "00107Fab". At most 32 are kept.
                if ((C >= '0' && C <= '9') || (C >= 'A' && C <= 'Z') || (C >= 'a' && C <= 'z'))
                    Chars += C.ToString();
            }
            return Chars;
        }

        /// <summary>
        /// A key in upper case, or the no-key or bad-key marker.
        /// </summary>
        public static string fileKey(string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.fileKey");
            // ToUpper uses the current culture. Surrounding spaces are removed first, so a key of
            // only spaces counts as no key.
            string	Flat = (key ?? string.Empty).Trim().ToUpper();
            if (Flat == string.Empty)
                return SOLNOTECLicensePaths.cNoKey;
            if (Flat.Length > 64)
                return SOLNOTECLicensePaths.cBadKey;

            foreach (char C in Flat)
            {
                // Only hex digits and '-' are allowed: "ab-12" gives "AB-12", and "xyz" gives
                // cBadKey.
                if (C != '-' && (C < '0' || C > '9') && (C < 'A' || C > 'F'))
                    return SOLNOTECLicensePaths.cBadKey;
            }
            return Flat;
        }

        /// <summary>
        /// A FREE entry.
        /// </summary>
        public static string freeName(string sku, string id = "", string version = "")
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.freeName/" + sku + "/" + id + "/" + version);
            // The FREE marker goes straight to composeName because fileKey would reject it, as 'R'
            // is not a hex digit.
            return composeName(SOLNOTECLicensePaths.cFreeKey, sku, id, version, string.Empty);
        }

        public static bool isFree(SkuKey sk)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isFree/" + sk.sku);
            // A name that is not an entry, such as the ALL flag, never counts as free, even if its
            // text is FREE.
            return sk.isEntry && sk.key == SOLNOTECLicensePaths.cFreeKey;
        }

        public static string siteName(string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.siteName");
            // A site license has only a key and the site SKU, with no id, version or bundle.
            return entryName(SOLNOTECLicensePaths.cSiteSku, key);
        }

        public static bool isBundle(string bundle)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isBundle/" + bundle);
            // The comparison is exact and case-sensitive against cBundles.
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }

        public static string bundleSku(string bundle)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.bundleSku/" + bundle);
            if (!isBundle(bundle))
                return string.Empty;
            // With cBundlePrefix, "Toolkit" gives "SOLNOTEC.SOLNOTEC.Toolkit". bundleOfSku maps
            // that name back.
            return SOLNOTECLicensePaths.cBundlePrefix + bundle;
        }

        /// <summary>
        /// The bundle a SKU names, taken from its own name.
        /// </summary>
        public static string bundleOfSku(string sku)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.bundleOfSku/" + sku);
            foreach (string Bundle in SOLNOTECLicensePaths.cBundles)
            {
                if (sku == SOLNOTECLicensePaths.cBundlePrefix + Bundle)
                    return Bundle;
            }
            return string.Empty;
        }

        /// <summary>
        /// The name a key for a whole bundle is kept under.
        /// </summary>
        public static string bundleName(string bundle, string key)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.bundleName/" + bundle);
            return entryName(bundleSku(bundle), key);
        }

        public static void writeFlag(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag/" + folder + "/" + name);
            writeFlagFile(folder, name);
        }

        private static void writeFlagFile(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.writeFlag/" + folder + "/" + name);
            try
            {
                // An existing flag is left as it is, so writing a flag twice is harmless.
                if (SOLNOTECFile.Exists(folder, name))
                    return;
                // The flag's presence is what counts, so its content is empty.
                SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.writeFlag", exception);
            }
        }

        public static void delete(string folder, string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.delete/" + folder + "/" + name);
            try
            {
                SOLNOTECFile.Delete(folder, name);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.delete", exception);
            }
        }

        /// <summary>
        /// Read a found-key entry back into its parts.
        /// </summary>
        public static SkuKey parse(string name)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.parse/" + name);
            string[]	Parts = (name ?? string.Empty).Split(SOLNOTECLicensePaths.cSep);
            // Names with two to five fields are entries. Any other name, for example "ALL" or the
            // development flag, gives isEntry false, and the whole name is kept as the SKU.
            bool		Entry = Parts.Length >= 2 && Parts.Length <= 5;
            SkuKey		Value = new SkuKey();
            Value.sku = Entry ? Parts[1] : name ?? string.Empty;
            // cNoKey is read back as an empty key, but cBadKey stays as the key.
            // "AB-12~SKU~DEV1~1.0" gives key "AB-12", SKU "SKU", id "DEV1", version "1.0" and no
            // bundle.
            Value.key = Entry && Parts[0] != SOLNOTECLicensePaths.cNoKey ? Parts[0] : string.Empty;
            Value.id = Entry && Parts.Length >= 3 ? Parts[2] : string.Empty;
            Value.version = Entry && Parts.Length >= 4 ? Parts[3] : string.Empty;
            Value.bundle = Entry && Parts.Length == 5 ? Parts[4] : string.Empty;
            Value.isEntry = Entry;
            return Value;
        }

        public static System.Collections.Generic.List<SkuKey> list(string folder)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.list/" + folder);
            System.Collections.Generic.List<SkuKey>	Values = new System.Collections.Generic.List<SkuKey>();
            try
            {
                foreach (string Name in SOLNOTECFile.List(folder, "*"))
                    Values.Add(parse(Name));
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.list", exception);
            }
            return Values;
        }

        /// <summary>
        /// The version a module has compiled in, or the empty string.
        /// </summary>
        public static string driverVersion(System.Reflection.Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.driverVersion");
            // Takes the first quoted value in a line like driverVersion = "1.2.3", and returns an
            // empty string when there is none.
            System.Text.RegularExpressions.Match	Match = System.Text.RegularExpressions.Regex.Match(readEmbedded(assembly), "driverVersion\\s*=\\s*\"([^\"]*)\"");
            if (!Match.Success)
                return string.Empty;
            return Match.Groups[1].Value;
        }

        /// <summary>
        /// Whether a module has its license requirement compiled in, one way or the other,
        /// or null when it has neither.
        /// </summary>
        public static bool? licenseRequired(System.Reflection.Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.licenseRequired");
            System.Text.RegularExpressions.Match	Match = System.Text.RegularExpressions.Regex.Match(readEmbedded(assembly), "licenseRequired\\s*=\\s*(true|false)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!Match.Success)
                return null;
            // "True" and "FALSE" are accepted as well, because the match ignores case.
            return string.Equals(Match.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The text of assembly's embedded version file.
        /// </summary>
        private static string readEmbedded(System.Reflection.Assembly assembly)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.readEmbedded");
            try
            {
                // The first resource whose name ends with "<assembly name>.Version.cs", ignoring
                // case, is read. A null assembly or a read error is reported, and an empty string
                // is returned.
                string	Suffix = assembly.GetName().Name + ".Version.cs";
                foreach (string Name in assembly.GetManifestResourceNames())
                {
                    if (Name.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream Source = assembly.GetManifestResourceStream(Name))
                        using (StreamReader Reader = new StreamReader(Source))
                            return Reader.ReadToEnd();
                    }
                }
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.readEmbedded", exception);
            }
            return string.Empty;
        }

        public static bool isDevelopment()
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.isDevelopment");
            try
            {
                // Development mode is on whenever cDevelopment exists in the extensions folder. A
                // failed check counts as off.
                return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cExtensions, SOLNOTECLicensePaths.cDevelopment);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.isDevelopment", exception);
            }
            return false;
        }

        /// <summary>
        /// Whether a SKU has its flag in a folder, or the folder has the ALL flag.
        /// </summary>
        public static bool flagExists(string folder, string sku)
        {
            onConsole?.Invoke("SOLNOTECLicenseFiles.flagExists/" + folder + "/" + sku);
            try
            {
                // The SKU's own flag is checked first, then the folder-wide ALL flag. Either one
                // is enough.
                if (SOLNOTECFile.Exists(folder, sku))
                    return true;
                if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cAll))
                    return true;
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECLicenseFiles.flagExists", exception);
            }
            return false;
        }
    }
}
