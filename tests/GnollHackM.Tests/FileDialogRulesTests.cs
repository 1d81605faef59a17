/*
 * Checks the file dialog's rules without any UI. GHMacFilePlaces is built over delegates that fake
 * the environment, home folder, folder existence, folder listing and mounted volumes. The
 * GHFileDialogLogic tests work on real files and links under a temporary folder. xUnit makes a new
 * instance per test, so each test gets its own folder, which Dispose removes with its contents.
 */
using GnollHackX;
using Xunit;

namespace GnollHackM.Tests
{
    /// <summary>The places of the in-game file dialog and the rules of GHFileDialogLogic, on a temporary folder.</summary>
    public sealed class FileDialogRulesTests : IDisposable
    {
        private readonly string _temp = Directory.CreateTempSubdirectory("gnh-rules-").FullName;

        public void Dispose()
        {
            Directory.Delete(_temp, true);
        }

        private string MakeFile(string relativePath, int minutesAgo, string text = "x")
        {
            return TestFiles.MakeFile(_temp, relativePath, minutesAgo, text);
        }

        [Fact]
        public void MacPlacesFollowTheHomeFolderSteamAndTheVolumes()
        {
            const string userData = "/Users/p/Library/Application Support/Steam/userdata";
            HashSet<string> folders = new HashSet<string>
            {
                "/Users/p/Documents", "/Users/p/Documents/GnollHack", "/Users/p/Pictures", "/Users/p/Downloads",
                userData, userData + "/42/760/remote/7/screenshots", "/Volumes/Backup",
            };
            // Only SteamAppId is set, to 7. A folder exists only if it is in the set, userdata
            // lists the accounts 41 and 42, and two volumes are mounted, one of which is not an
            // existing folder.
            GHMacFilePlaces places = new GHMacFilePlaces(name => name == "SteamAppId" ? "7" : null, "/Users/p/", folders.Contains,
                path => path == userData ? new[] { userData + "/41", userData + "/42" } : new string[0],
                () => new[] { "/Volumes/Backup", "/Volumes/Gone" });

            IList<GHFilePlace> open = places.GetOpenPlaces(true);
            // Places come in this order. Gone is dropped because it is not an existing folder.
            // Screenshots is found under account 42, the only account holding a screenshots folder
            // for app id 7.
            Assert.Equal(new[] { GHFilePlaces.ExportsName, GHFilePlaces.PicturesName, GHFilePlaces.ScreenshotsName, GHFilePlaces.DocumentsName, GHFilePlaces.DownloadsName, "Backup" },
                open.Select(place => place.Name));
            Assert.Equal(userData + "/42/760/remote/7/screenshots", open[2].Path);
            Assert.True(open[2].FilesOnly);
            // Passing false leaves the Exports place out.
            Assert.DoesNotContain(GHFilePlaces.ExportsName, places.GetOpenPlaces(false).Select(place => place.Name));
            // Save places add a GnollHack subfolder to Documents, Downloads and each live volume,
            // even where that subfolder is not in the set, as Downloads/GnollHack shows; Pictures
            // gives no save place.
            Assert.Equal(new[] { "/Users/p/Documents/GnollHack", "/Users/p/Downloads/GnollHack", "/Volumes/Backup/GnollHack" },
                places.GetSavePlaces().Select(place => place.Path));
        }

        [Fact]
        public void AFolderListsItsNewestMatchingEntriesFoldersFirstAndNothingOutsideThePlace()
        {
            string root = Path.Combine(_temp, "place");
            MakeFile("place/a.PNG", 10);
            MakeFile("place/b.png", 5);
            MakeFile("place/c.png", 1);
            MakeFile("place/notes.txt", 0);
            MakeFile("place/.hidden.png", 0);
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            // The folder is dated 2 minutes back, between c.png and b.png, so its place at the top
            // of the list shows folders sort ahead of newer files.
            Directory.SetLastWriteTimeUtc(Path.Combine(root, "sub"), DateTime.UtcNow.AddMinutes(-2));
            string outside = Path.GetDirectoryName(MakeFile("outside/secret.png", 0));
            // Two links lead out of the place: a folder link and a file link.
            Directory.CreateSymbolicLink(Path.Combine(root, "away"), outside);
            File.CreateSymbolicLink(Path.Combine(root, "secret.png"), Path.Combine(outside, "secret.png"));
            GHFilePlace place = new GHFilePlace("Place", root);
            // Extensions are trimmed, stripped of the star, given a leading dot, lowercased and
            // deduplicated: PNG and *.png both become .png.
            IList<string> extensions = GHFileDialogLogic.NormalizeExtensions(new[] { "PNG", "*.png", " .Jpg " });
            Assert.Equal(new[] { ".png", ".jpg" }, extensions);

            // With room for 3 rows, the txt file, the hidden file and both links leading outside
            // are left out. The sub folder comes first, then files newest first, and a.PNG, the
            // oldest match, is the one omitted entry.
            IList<GHFileRow> rows = GHFileDialogLogic.ListFolder(root, place, extensions, 3, out int omitted);
            Assert.Equal(new[] { "sub", "c.png", "b.png" }, rows.Select(row => row.Name));
            Assert.Equal(new[] { GHFileRowKind.Folder, GHFileRowKind.File, GHFileRowKind.File }, rows.Select(row => row.Kind));
            Assert.Equal(1, omitted);
            Assert.Equal(Path.Combine(root, "c.png"), rows[1].Path);

            // Listing through a link that leads outside the place, or listing a folder outside it,
            // gives a single message row instead of entries.
            Assert.Equal(GHFileRowKind.Message, Assert.Single(GHFileDialogLogic.ListFolder(Path.Combine(root, "away"), place, extensions, 3, out omitted)).Kind);
            Assert.Equal(GHFileRowKind.Message, Assert.Single(GHFileDialogLogic.ListFolder(outside, place, extensions, 3, out omitted)).Kind);
            // This place lists no folder row, and a limit of 0 lists every match, including a.PNG
            // through a case-blind extension match.
            Assert.Equal(new[] { "c.png", "b.png", "a.PNG" }, GHFileDialogLogic.ListFolder(root, new GHFilePlace("Flat", root, false, true), extensions, 0, out omitted)
                .Select(row => row.Name));
        }

        [Fact]
        public void CopiesNeverReplaceAFileNorGoIntoProtectedFolders()
        {
            string source = MakeFile("game/dump.txt", 0, "new");
            string game = Path.GetDirectoryName(source);
            string target = Path.Combine(_temp, "Documents", "GnollHack");
            // The target folder does not exist yet, and the copy still ends up inside it.
            Assert.Equal(Path.Combine(target, "dump.txt"), GHFileDialogLogic.CopyNoClobber(source, target, "dump.txt"));
            File.WriteAllText(Path.Combine(target, "dump.txt"), "kept");
            // Each further copy takes the next free number, inserted before the extension: dump
            // (2).txt, then dump (3).txt.
            Assert.Equal(Path.Combine(target, "dump (2).txt"), GHFileDialogLogic.CopyNoClobber(source, target, "dump.txt"));
            Assert.Equal(Path.Combine(target, "dump (3).txt"), GHFileDialogLogic.CopyNoClobber(source, target, "dump.txt"));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "dump.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "dump (3).txt")));

            Directory.CreateSymbolicLink(Path.Combine(_temp, "shortcut"), game);
            // A folder below a protected folder, a link leading into one, and the source file's
            // own folder all count as protected. A null entry in the list is passed over.
            Assert.True(GHFileDialogLogic.IsProtectedTarget(Path.Combine(game, "saves"), new[] { game }, null));
            Assert.True(GHFileDialogLogic.IsProtectedTarget(Path.Combine(_temp, "shortcut"), new[] { game }, null));
            Assert.True(GHFileDialogLogic.IsProtectedTarget(game, new string[0], source));
            Assert.False(GHFileDialogLogic.IsProtectedTarget(target, new[] { game, null }, source));

            // The name ../a:b*?.txt becomes _a_b__.txt and loses its trailing space; a name left
            // with only dots and spaces falls back to DefaultFileName.
            Assert.Equal("_a_b__.txt", GHFileDialogLogic.SanitizeFileName("../a:b*?.txt "));
            Assert.Equal(GHFileDialogLogic.DefaultFileName, GHFileDialogLogic.SanitizeFileName(" .. "));
        }
    }
}
