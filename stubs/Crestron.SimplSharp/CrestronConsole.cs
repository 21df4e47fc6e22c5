// Stand-in for the control system's console (SimplSharp SDK). The control system is the host
// program and is not rebuilt here: lines go to standard output, and console commands are answered
// from a table that whoever plays the control system fills in.
using System;
using System.Collections.Concurrent;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>
        /// The control system's reply to each console command. A command with no reply fails.
        /// </summary>
        public static readonly ConcurrentDictionary<string, string> Replies = new ConcurrentDictionary<string, string>();

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string output)
        {
            string reply;
            bool ran = Replies.TryGetValue(command ?? string.Empty, out reply);
            output = ran ? reply : string.Empty;
            return ran;
        }
    }
}
