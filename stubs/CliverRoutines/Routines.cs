// Stand-in for the outside Cliver routines library: its path, folder and JSON routines, with only the members that
// the program calls.
using System.IO;
using Newtonsoft.Json;

namespace Cliver
{
    public static class PathRoutines
    {
        public static string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        /// <summary>
        /// The full path without a trailing separator.
        /// </summary>
        public static string GetNormalizedPath(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    public static class FileSystemRoutines
    {
        /// <summary>
        /// Creates the folder when it is missing and returns its path. With unique, an existing folder is not reused:
        /// a numbered one beside it is created.
        /// </summary>
        public static string CreateDirectory(string directory, bool unique)
        {
            string d = directory;
            for (int i = 1; unique && Directory.Exists(d); i++)
                d = directory + "_" + i;
            Directory.CreateDirectory(d);
            return d;
        }
    }
}

namespace Cliver.Serialization
{
    public static class Json
    {
        /// <summary>
        /// A copy made through JSON: only what serializes is copied.
        /// </summary>
        public static T Clone<T>(T o)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(o));
        }
    }
}
