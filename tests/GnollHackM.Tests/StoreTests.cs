/*
 * Checks the preference store and the secure store against the files they keep in the tests' data
 * folder. Each test deletes its file first, writes through one instance, then creates a new
 * instance that can only read what the file holds. Damaged files must be moved aside as .corrupt
 * with their bytes unchanged, leaving no store file behind and coming back as empty stores.
 */
using System.Text;
using Xunit;

namespace GnollHackM.Tests
{
    /// <summary>
    /// The preference file and the secure store in the tests' data folder. The tests of this class
    /// run one at a time, so that each finds the files as it left them.
    /// </summary>
    public class StoreTests
    {
        private static string DataFile(string name) => Path.Combine(GHAvaloniaPaths.DataDirectory, name);

        private static void Delete(string name)
        {
            // Clears the file and its .corrupt and .tmp siblings; File.Delete does not fail on a
            // missing file.
            foreach (string suffix in new[] { "", ".corrupt", ".tmp" })
                File.Delete(DataFile(name) + suffix);
        }

        [Fact]
        public void PreferencesComeBackFromTheFileWithTheirDatesUnshifted()
        {
            Delete("preferences.json");
            // One date per DateTimeKind, stored as "date-Utc", "date-Local" and
            // "date-Unspecified". The UTC date carries 1234567 extra ticks, 0.1234567 s, so any
            // loss of sub-second precision fails the comparison.
            DateTime[] dates =
            {
                new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc).AddTicks(1234567),
                new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Local),
                new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Unspecified),
            };
            DateTimeOffset offset = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(3));
            GHAvaloniaPreferences written = new GHAvaloniaPreferences();
            foreach (DateTime date in dates)
                written.Set("date-" + date.Kind, date);
            // The offset is stored under the "shared" name, and reading it needs that name: the
            // default set does not hold "offset".
            written.Set("offset", offset, "shared");
            written.Set("ratio", 0.25);
            written.Flush();

            GHAvaloniaPreferences read = new GHAvaloniaPreferences();
            foreach (DateTime date in dates)
            {
                DateTime back = read.Get("date-" + date.Kind, DateTime.MinValue);
                Assert.Equal(date, back);
                Assert.Equal(date.Kind, back.Kind);
            }
            Assert.Equal(offset, read.Get("offset", DateTimeOffset.MinValue, "shared"));
            Assert.False(read.ContainsKey("offset"));
            Assert.Equal(0.25, read.Get("ratio", 0.0));
        }

        [Fact]
        public void PreferencesGiveTheDefaultForUnknownKeysAndBadValuesAndRefuseOtherTypes()
        {
            GHAvaloniaPreferences preferences = new GHAvaloniaPreferences();
            preferences.Set("name", "gnoll");
            Assert.Equal(5, preferences.Get("unknown", 5));
            // A key holding a string, asked for as an int, gives the default just like an unknown
            // key.
            Assert.Equal(5, preferences.Get("name", 5));
            // A decimal is not a type the store takes, so Set throws instead of storing it.
            Assert.Throws<NotSupportedException>(() => preferences.Set("price", 1.5m));
            preferences.Remove("name");
            Assert.False(preferences.ContainsKey("name"));
            preferences.Flush();
        }

        [Fact]
        public void CorruptPreferenceFileIsMovedAsideAndReplaced()
        {
            Delete("preferences.json");
            File.WriteAllText(DataFile("preferences.json"), "{ \"\": { \"a\": ");
            GHAvaloniaPreferences preferences = new GHAvaloniaPreferences();
            Assert.False(preferences.ContainsKey("a"));
            // The constructor has already moved the broken file aside with its text unchanged.
            Assert.Equal("{ \"\": { \"a\": ", File.ReadAllText(DataFile("preferences.json.corrupt")));
            Assert.False(File.Exists(DataFile("preferences.json")));

            preferences.Set("a", 1);
            preferences.Flush();
            // After the move, Flush writes a fresh file that a new instance reads normally.
            Assert.Equal(1, new GHAvaloniaPreferences().Get("a", 0));
        }

        [Fact]
        public async Task SecureStoreIsEncryptedOnDiskAndReadBackByTheNextInstance()
        {
            Delete("securestore.bin");
            GHAvaloniaSecureStorage written = new GHAvaloniaSecureStorage();
            Assert.Null(await written.GetAsync("token"));
            await written.SetAsync("token", "plain-secret-value");
            await written.SetAsync("other", "x");
            // Remove returns true only while the key is present, so the second call returns false.
            Assert.True(written.Remove("other"));
            Assert.False(written.Remove("other"));

            byte[] bytes = File.ReadAllBytes(DataFile("securestore.bin"));
            // The file opens with the ASCII bytes "GHS1", and the value does not appear in it as
            // UTF-8 text.
            Assert.Equal("GHS1", Encoding.ASCII.GetString(bytes, 0, 4));
            Assert.DoesNotContain("plain-secret-value", Encoding.UTF8.GetString(bytes));
            if (!OperatingSystem.IsWindows())
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(DataFile("securestore.bin")));

            GHAvaloniaSecureStorage read = new GHAvaloniaSecureStorage();
            Assert.Equal("plain-secret-value", await read.GetAsync("token"));
            Assert.Null(await read.GetAsync("other"));
            // Record.Exception catches the ArgumentNullException only because GetAsync throws it
            // during the call for a blank key; an exception held inside the returned task would go
            // unseen, since the task is discarded.
            Assert.IsType<ArgumentNullException>(Record.Exception(() => { _ = read.GetAsync(" "); }));
        }

        [Fact]
        public async Task TamperedSecureStoreLosesItsValuesAndIsMovedAside()
        {
            Delete("securestore.bin");
            await new GHAvaloniaSecureStorage().SetAsync("token", "value");
            byte[] bytes = File.ReadAllBytes(DataFile("securestore.bin"));
            // Flipping the lowest bit of the last byte changes the file by one bit.
            bytes[bytes.Length - 1] ^= 1;
            File.WriteAllBytes(DataFile("securestore.bin"), bytes);

            GHAvaloniaSecureStorage read = new GHAvaloniaSecureStorage();
            Assert.Null(await read.GetAsync("token"));
            // The moved-aside file holds exactly the tampered bytes.
            Assert.Equal(bytes, File.ReadAllBytes(DataFile("securestore.bin.corrupt")));
            Assert.False(File.Exists(DataFile("securestore.bin")));
        }
    }
}
