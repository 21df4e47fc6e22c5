using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Files named by a folder and a name.
    /// </summary>
    public static class SOLNOTECFile
    {
        public static void EnsureDirectory(string folder)
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// The names of the files in a folder that fit the pattern; none for a missing folder.
        /// </summary>
        public static List<string> List(string folder, string pattern)
        {
            if (!Directory.Exists(folder))
                return new List<string>();
            return Directory.GetFiles(folder, pattern).Select(Path.GetFileName).ToList();
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(Path.Combine(folder, name));
        }

        /// <summary>
        /// Writes a temporary file beside the target, then moves it in place, so no reader sees
        /// half a file.
        /// </summary>
        public static void WriteAtomic(string folder, string name, string text)
        {
            string	Target = Path.Combine(folder, name);
            string	Temporary = Target + ".tmp";
            File.WriteAllText(Temporary, text);
            File.Move(Temporary, Target, true);
        }

        public static void Delete(string folder, string name)
        {
            File.Delete(Path.Combine(folder, name));
        }
    }
}
