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
}
