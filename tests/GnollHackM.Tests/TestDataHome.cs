using System.Runtime.CompilerServices;

namespace GnollHackM.Tests
{
    /// <summary>
    /// GHAvaloniaPaths.DataDirectory is $XDG_DATA_HOME/GnollHack, found once per process: the tests
    /// point it at a folder of their own before any test runs, so that they never write to the
    /// user's data folder.
    /// </summary>
    internal static class TestDataHome
    {
        [ModuleInitializer]
        internal static void Set()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("gnh-tests-").FullName);
        }
    }

    /// <summary>Files that the tests lay out.</summary>
    internal static class TestFiles
    {
        /// <summary>A file below root, last written minutesAgo minutes ago.</summary>
        internal static string MakeFile(string root, string relativePath, int minutesAgo, string text = "x")
        {
            string path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
            return path;
        }

        /// <summary>An executable script that appends its first argument to log, in place of an opener.</summary>
        internal static void WriteRecordingScript(string path, string log)
        {
            File.WriteAllText(path, "#!/bin/sh\necho \"$1\" >> '" + log + "'\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }
}
