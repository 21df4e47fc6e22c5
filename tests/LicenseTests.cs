/*
 * Checks the license helpers: entry names and their parsing, flag files in a folder, the version
 * constants read from an assembly, the MD5-based key, and the control system version parsed from
 * console output. It also covers the debug switch driven by flag files, plus two small SDK and
 * BaseClass types. The debug and development flag tests write to the shared license folders
 * created by ensureDirs and delete their flags again.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// The license helpers, the debug switch, the version reader and the small SDK and BaseClass
    /// jobs. The flag tests share /user/Data/ThirdParty/SOLNOTEC, so they run one after another here.
    /// </summary>
    public class LicenseTests
    {
        /// <summary>
        /// Polls up to 100 times at 100 ms, about 10 s, because the debug switch notices flag files
        /// only after some delay.
        /// </summary>
        private static void waitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void EntryNamesComposeAndParseBack()
        {
            string name = SOLNOTECLicenseFiles.entryName("SOLNOTEC.SOLNOTEC.Helvar", "ab12-cd34", "00.10.7f:aa", "v1.2.3", "Toolkit");
            // The key is upper-cased and placed first, separators are stripped from the id, and
            // the leading "v" is dropped from the version, all joined with '~'.
            Assert.Equal("AB12-CD34~SOLNOTEC.SOLNOTEC.Helvar~00107faa~1.2.3~Toolkit", name);
            SkuKey parts = SOLNOTECLicenseFiles.parse(name);
            Assert.Equal(new[] { "SOLNOTEC.SOLNOTEC.Helvar", "AB12-CD34", "00107faa", "1.2.3", "Toolkit" }, new[] { parts.sku, parts.key, parts.id, parts.version, parts.bundle });
            Assert.True(parts.isEntry);

            // A key with a non-hex character becomes INVALID-KEY. Absent trailing parts are left
            // out.
            Assert.Equal("INVALID-KEY~S", SOLNOTECLicenseFiles.entryName("S", "12G4"));
            // A blank key becomes NO-KEY, and an empty version and the "NoBundle" bundle are
            // omitted, leaving only the id.
            Assert.Equal("NO-KEY~S~id", SOLNOTECLicenseFiles.entryName("S", " ", "id", "", "NoBundle"));
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.parse("NO-KEY~S").key);
            Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("S", "id", "2"))));
            // Only a name built by freeName counts as free, not a bare "FREE".
            Assert.False(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse("FREE")));
        }

        [Fact]
        public void FlagFilesAreWrittenFoundAndCleared()
        {
            string folder = Path.Combine(Path.GetTempPath(), "solnotec-flags-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            SOLNOTECLicenseFiles.writeFlag(folder, "A");
            SOLNOTECLicenseFiles.writeFlag(folder, "B");
            Assert.Equal(new[] { "A", "B" }, SOLNOTECLicenseFiles.list(folder).Select(x => x.sku).OrderBy(x => x));
            Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "A"));
            Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "C"));
            // The all flag makes flagExists true for any sku, including one never written, until
            // it is deleted.
            SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicensePaths.cAll);
            Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "C"));
            SOLNOTECLicenseFiles.delete(folder, SOLNOTECLicensePaths.cAll);
            Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "C"));
            SOLNOTECLicenseFiles.clearFolder(folder);
            Assert.Empty(SOLNOTECLicenseFiles.list(folder));
            // Listing a folder that does not exist gives an empty result instead of throwing.
            Assert.Empty(SOLNOTECLicenseFiles.list(Path.Combine(folder, "missing")));
            Directory.Delete(folder);

            SOLNOTECLicenseFiles.ensureDirs();
            Assert.True(Directory.Exists(SOLNOTECLicensePaths.cRoot) && Directory.Exists(SOLNOTECLicensePaths.cExtensions) && Directory.Exists(SOLNOTECLicensePaths.cDebug));
            Assert.False(SOLNOTECLicenseFiles.isDevelopment());
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cExtensions, SOLNOTECLicensePaths.cDevelopment);
            Assert.True(SOLNOTECLicenseFiles.isDevelopment());
            // The development flag is removed so later runs start with isDevelopment false again.
            SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cExtensions, SOLNOTECLicensePaths.cDevelopment);
        }

        [Fact]
        public void ModuleVersionIsReadFromTheEmbeddedFile()
        {
            // The test assembly holds the Version class with "1.2.3" and true. SkuKey's assembly
            // has none, so it yields an empty string and null.
            Assert.Equal("1.2.3", SOLNOTECLicenseFiles.driverVersion(typeof(LicenseTests).Assembly));
            Assert.True(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseTests).Assembly));
            Assert.Equal(string.Empty, SOLNOTECLicenseFiles.driverVersion(typeof(SkuKey).Assembly));
            Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(SkuKey).Assembly));
        }

        [Fact]
        public void KeyIsTheMd5OfNameAndMacInGroups()
        {
            string mac = SOLNOTECLicenseKey.MAC();
            Assert.Equal(CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0).ToUpperInvariant(), mac);

            // Name and MAC are upper-cased before hashing, so differently cased input gives the
            // same key.
            string key = SOLNOTECLicenseKey.getKey("SOLNOTEC.Helvar.dll", "00:10:7f:aa:bb:cc");
            Assert.Matches("^([0-9A-F]{4}-){6}[0-9A-F]{4}$", key);
            Assert.Equal(key, SOLNOTECLicenseKey.getKey("solnotec.helvar.DLL", "00:10:7F:AA:BB:CC"));
            // The key is the first 28 hex digits of the MD5 of the UTF-16 bytes of name + "MAC" +
            // MAC, split into seven groups of four.
            string hash = Convert.ToHexString(MD5.HashData(Encoding.Unicode.GetBytes("SOLNOTEC.HELVAR.DLLMAC00:10:7F:AA:BB:CC")));
            Assert.Equal(hash.Substring(0, 28), key.Replace("-", string.Empty));
        }

        [Fact]
        public void ControlSystemVersionIsReadFromTheConsole()
        {
            // Two failed reads only: after a third the reader waits a minute before it asks again.
            Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
            // With the version unknown, the third argument makes atLeast answer true.
            Assert.True(SOLNOTECHomeVersion.atLeast(3, 0, true));

            // The version is the x.y.z that follows the OS name in the reply to "version -c".
            CrestronConsole.Replies["version -c"] = "Console version\r\nCrestronOS 3.1.2 (Oct 1 2026)\r\n";
            Assert.Equal("3.1.2", SOLNOTECHomeVersion.version());
            // Major is compared first, then minor: 3.1 meets 3.0 and 2.9 but not 3.2 or 4.0.
            Assert.True(SOLNOTECHomeVersion.atLeast(3, 0));
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 9));
            Assert.False(SOLNOTECHomeVersion.atLeast(3, 2));
            Assert.False(SOLNOTECHomeVersion.atLeast(4, 0));
        }

        [Fact]
        public void DebugSwitchFollowsFlagFilesAndTheHost()
        {
            SOLNOTECLicenseFiles.ensureDirs();
            string name = typeof(LicenseTests).Assembly.GetName().Name;
            // Console output is redirected so Log lines can be checked, then restored in finally
            // even when an assertion fails.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The same steps run for a flag named after the assembly and for the all flag.
                foreach (string flag in new[] { name, SOLNOTECLicensePaths.cAll })
                {
                    using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(LicenseTests).Assembly, "Module", false))
                    {
                        int changes = 0;
                        // On counts 1 and off counts 10, so 1 means exactly one on event, and 11
                        // means one on then one off.
                        debug.onChanged = on => changes += on ? 1 : 10;
                        debug.Start();
                        Assert.False(debug.isOn);
                        Assert.Equal("1.2.3", debug.driverVersion);

                        File.WriteAllText(Path.Combine(SOLNOTECLicensePaths.cDebug, flag), string.Empty);
                        waitFor(() => debug.isOn && changes == 1);
                        debug.Log("x");
                        // Log prefixes each message with the module name and a colon.
                        Assert.Contains("Module:x", output.ToString());

                        File.Delete(Path.Combine(SOLNOTECLicensePaths.cDebug, flag));
                        waitFor(() => !debug.isOn && changes == 11);
                    }
                }

                using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(LicenseTests).Assembly, "Module", false))
                {
                    // alsoOn turns the switch on at Start without any flag file.
                    debug.alsoOn = () => true;
                    debug.Start();
                    Assert.True(debug.isOn);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// An empty owner is enough to construct the interlock list.
        /// </summary>
        private class Owner : ICPLLCOwner
        {
        }

        [Fact]
        public void InterlockListSelectsOneMode()
        {
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice(), "Mode", 3);
            // No mode is current until one is set, and each setMode replaces the previous one.
            Assert.Equal(string.Empty, list.Current);
            list.setMode("Heat");
            Assert.Equal("Heat", list.Current);
            list.setMode("Cool");
            Assert.Equal("Cool", list.Current);
        }

        [Fact]
        public void WeatherReadingPrintsPresence()
        {
            SOLNOTECWeatherSensor sensor = new SOLNOTECWeatherSensor() { id = "w1", name = "Roof", kind = SOLNOTECWeatherSensorKind.temperature, isPresent = true, temperature = 21.5 };
            // Unset humidity prints -1 and value 0. When the sensor is absent, "Not Present" is
            // inserted after the kind.
            Assert.Equal("w1 | Roof | temperature | temperature=21.5 | humidity=-1 | value=0 | isWet=False", sensor.ToString());
            sensor.isPresent = false;
            Assert.Equal("w1 | Roof | temperature | Not Present | temperature=21.5 | humidity=-1 | value=0 | isWet=False", sensor.ToString());
        }
    }
}
