/*
 * Reads the control system's firmware version once by running the console command "version -c" and
 * caches it in shared static state under Guard. version returns the cached text, and atLeast
 * compares its major and minor numbers. Both call ensure, which returns at once after a success
 * and throttles repeated failed reads.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public static class SOLNOTECHomeVersion
    {
        public static Action<string>				onConsole;
        public static Action<string, Exception>		onException;

        private static readonly object	Guard = new object();
        private static string			Version = string.Empty;
        private static int				Major;
        private static int				Minor;
        /// <summary>
        /// Counts read attempts, and LastTry holds the Environment.TickCount of the latest one.
        /// Together they limit retries.
        /// </summary>
        private static int				Tries = 0;
        private static int				LastTry = 0;

        public static string version()
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.version");
            lock (Guard)
            {
                ensure();
                return Version;
            }
        }

        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.atLeast: " + major + "." + minor);
            lock (Guard)
            {
                ensure();
                // While no version has ever been read, the caller's unknown answer is returned.
                if (Version == string.Empty)
                    return unknown;
                // With Major 2 and Minor 8001, atLeast(2, 7000) and atLeast(1, 9999) are true, and
                // atLeast(3, 0) is false.
                return Major > major || (Major == major && Minor >= minor);
            }
        }

        private static void ensure()
        {
            // Once a version is cached, no command is run again.
            if (Version != string.Empty)
                return;

            // After three failed reads, try again at most once a minute.
            if (Tries >= 3 && Environment.TickCount - LastTry < 60000)
                return;
            Tries++;
            LastTry = Environment.TickCount;

            try
            {
                onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.ensure: Attempt {0}", Tries));
                string		Output = string.Empty;
                // Whether the command ran is only logged. The output is matched in any case.
                bool		Ran = CrestronConsole.SendControlSystemCommand("version -c", ref Output);
                Match		Match = tagMatch(Output);
                onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.ensure: Ran: {0} and match success: {1}", Ran, Match.Success));
                if (!Match.Success)
                    return;

                // Version is assigned last. If a number is too large for int.Parse, the exception
                // is reported and Version stays empty, so the version still counts as unknown.
                Major = int.Parse(Match.Groups[2].Value);
                Minor = int.Parse(Match.Groups[3].Value);
                Version = Match.Groups[1].Value;
            }
            catch (Exception exception)
            {
                onException?.Invoke("version -c", exception);
            }
        }

        private static Match tagMatch(string output)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.tagMatch");
            Match	Tag = Match.Empty;
            foreach (string Prefix in new[] { "SIMPL+ Operating System", "CrestronOS" })
            {
                // Group 1 is the whole version token, and groups 2 and 3 are its first two
                // numbers. "CrestronOS 2.8001.0050" gives "2.8001.0050", 2 and 8001.
                Tag = Regex.Match(output ?? string.Empty, Regex.Escape(Prefix) + "\\s+((\\d+)\\.(\\d+)[^\\s]*)");
                if (Tag.Success)
                    break;
            }
            // The first prefix that matches wins. When neither matches, the failed match of the
            // last prefix is returned.
            return Tag;
        }
    }
}
