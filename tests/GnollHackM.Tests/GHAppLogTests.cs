using GnollHackX;
using Xunit;

namespace GnollHackM.Tests
{
    public class GHAppLogTests
    {
        [Fact]
        public void MaybeWriteGHLogWritesOnlyWithDebugLogMessages()
        {
            string marker = "log-test-" + Guid.NewGuid().ToString("N");
            GHApp.DebugLogMessages = false;
            GHApp.MaybeWriteGHLog(marker + "-off");
            GHApp.DebugLogMessages = true;
            GHApp.MaybeWriteGHLog(marker + "-on", false, "test");
            GHApp.DebugLogMessages = false;

            string text;
            using (var stream = new FileStream(GHApp.GHLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                text = reader.ReadToEnd();
            Assert.DoesNotContain(marker + "-off", text);
            Assert.Contains("[test] " + marker + "-on", text);
        }
    }
}
