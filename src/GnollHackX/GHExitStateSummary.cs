/*
 * Records a one-line snapshot of game state, startup progress and memory measurements so it can be
 * stored and read back later. Every number uses -1 as "not known". Format writes only the known
 * groups as space-separated key=value sections after the gs1 prefix, joining related values with
 * slashes, and TryParse turns such a line back into a fresh instance. Describe renders a snapshot
 * as readable text, drawing startup milestone names from GHStartupTimeline, and ContentEquals
 * compares two snapshots while ignoring when each was taken.
 */
using System;

namespace GnollHackX
{
    /// <summary>
    /// Last recorded state of the program, serialized as a compact gs1 line of at most 128 bytes.
    /// </summary>
    public sealed class GHExitStateSummary
    {
        /// <summary>
        /// Every field starts at -1, the shared unknown marker: Format leaves out groups that are
        /// all -1, and TryParse leaves any missing or unreadable value at -1.
        /// </summary>
        public long UnixSeconds = -1;
        public int GameState = -1;
        public long SecondsInGame = -1;
        public long SecondsSinceLoaded = -1;
        public long ProcessAgeSeconds = -1;
        public int StartupMilestone = -1;
        public long StartupMilestoneAgeSeconds = -1;
        /// <summary>
        /// Read as one bit per startup milestone, bit i for milestone i; -1 means unknown, so
        /// readers test it with &gt;= 0 before looking at bits.
        /// </summary>
        public int StartupMilestoneMask = -1;
        public int MemoryWarningLevel = -1;
        public long MemoryWarningAgeSeconds = -1;
        public int HighestMemoryWarningLevel = -1;
        public long RssMB = -1;
        public long SwapMB = -1;
        public long PssMB = -1;
        public long GraphicsMB = -1;
        public long NativeHeapMB = -1;
        public long PssSampleAgeSeconds = -1;
        public long GpuCacheUsedMB = -1;
        public long GpuCacheLimitMB = -1;
        public long GpuCacheSampleAgeSeconds = -1;
        public long BitmapMB = -1;
        public long TileSheetMB = -1;
        public long SoundMB = -1;
        public long ManagedHeapMB = -1;

        public const string Prefix = "gs1";
        /// <summary>
        /// Format counts this limit in characters; everything it writes is ASCII letters, digits
        /// and punctuation, so characters and bytes agree.
        /// </summary>
        public const int MaxBytes = 128;

        /// <summary>
        /// Indexed by warning level minus one, so level 1 is "Low" and level 5 is "Complete"; level
        /// 0 is handled separately in MemoryWarningName.
        /// </summary>
        static readonly string[] _memoryWarningLevelNames = { "Low", "Medium", "Critical", "Background", "Complete" };

        /// <summary>
        /// Serializes the last-state line without making the fields ambiguous for later
        /// parser updates. Unknown sections are skipped by the parser.
        /// </summary>
        public string Format()
        {
            // Sections are written in a fixed order, so when the 128 limit is reached only later
            // sections are lost; the u section always fits, since even a 20-character number gives
            // 3 + 23 characters.
            var sb = new System.Text.StringBuilder(MaxBytes);
            // AppendField sets this once a section does not fit; from then on every later section
            // is skipped, even one short enough for the space left.
            bool full = false;

            sb.Append(Prefix);
            AppendField(sb, ref full, "u", UnixSeconds);
            AppendField(sb, ref full, "g", GameState);
            AppendField(sb, ref full, "t", SecondsInGame);
            AppendField(sb, ref full, "d", SecondsSinceLoaded);
            // Four values share one section: 30, 4, 12, -1 is written as " a=30/4/12" because
            // trailing unknowns are dropped, while 30, -1, 12, -1 gives " a=30/-1/12" so each
            // value keeps its position.
            AppendField(sb, ref full, "a", ProcessAgeSeconds, StartupMilestone, StartupMilestoneAgeSeconds, StartupMilestoneMask);
            AppendField(sb, ref full, "w", MemoryWarningLevel, MemoryWarningAgeSeconds, HighestMemoryWarningLevel);
            AppendField(sb, ref full, "r", RssMB);
            AppendField(sb, ref full, "s", SwapMB);
            AppendField(sb, ref full, "p", PssMB, GraphicsMB, NativeHeapMB, PssSampleAgeSeconds);
            AppendField(sb, ref full, "c", GpuCacheUsedMB, GpuCacheLimitMB, GpuCacheSampleAgeSeconds);
            AppendField(sb, ref full, "b", BitmapMB, TileSheetMB);
            AppendField(sb, ref full, "f", SoundMB);
            AppendField(sb, ref full, "h", ManagedHeapMB);

            return sb.ToString();
        }

        static void AppendField(System.Text.StringBuilder sb, ref bool full, string key, params long[] values)
        {
            if (full)
                return;

            // A section whose values are all -1 is left out entirely rather than written as "-1".
            bool any = false;
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] != -1)
                {
                    any = true;
                    break;
                }
            }
            if (!any)
                return;

            // Only trailing -1 values are dropped, and TryParse turns a missing position back into
            // -1; earlier -1 values must stay so later values keep the index TryParse reads them
            // by.
            int n = values.Length;
            while (n > 1 && values[n - 1] == -1)
                n--;

            var field = new System.Text.StringBuilder();
            field.Append(' ').Append(key).Append('=');
            for (int i = 0; i < n; i++)
            {
                if (i > 0)
                    field.Append('/');
                field.Append(values[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // A section is kept or dropped whole, never cut mid-value. With 120 characters already
            // written, a 9-character section would reach 129, so it is dropped and full stops all
            // later sections.
            if (sb.Length + field.Length <= MaxBytes)
                sb.Append(field.ToString());
            else
                full = true;
        }

        /// <summary>
        /// Parses the compact format above. Unknown numbers remain -1 so adding a
        /// field later is backwards compatible and cannot falsely report a measured zero.
        /// </summary>
        public static bool TryParse(string text, out GHExitStateSummary summary)
        {
            summary = null;
            if (string.IsNullOrEmpty(text))
                return false;
            // Needs the exact prefix followed by a space; a bare "gs1" or any other start returns
            // false with summary null, while "gs1 " with no sections succeeds with every field at
            // -1.
            if (text.StartsWith(Prefix + " ", StringComparison.Ordinal))
            {
                var result = new GHExitStateSummary();
                // RemoveEmptyEntries tolerates repeated spaces between sections.
                string[] sections = text.Substring(Prefix.Length + 1).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string section in sections)
                {
                    int equals = section.IndexOf('=');
                    // Sections without '=' or with an empty key are skipped.
                    if (equals <= 0)
                        continue;
                    string key = section.Substring(0, equals);
                    string[] parts = section.Substring(equals + 1).Split('/');
                    // Unknown keys fall through and are ignored; if a key repeats, the later
                    // section overwrites the earlier values.
                    switch (key)
                    {
                        case "u": result.UnixSeconds = ParsePart(parts, 0); break;
                        case "g": result.GameState = ParseIntPart(parts, 0); break;
                        case "t": result.SecondsInGame = ParsePart(parts, 0); break;
                        case "d": result.SecondsSinceLoaded = ParsePart(parts, 0); break;
                        // A short section such as "a=30/4" sets StartupMilestoneAgeSeconds and
                        // StartupMilestoneMask to -1 through ParsePart's index check.
                        case "a":
                            result.ProcessAgeSeconds = ParsePart(parts, 0);
                            result.StartupMilestone = ParseIntPart(parts, 1);
                            result.StartupMilestoneAgeSeconds = ParsePart(parts, 2);
                            result.StartupMilestoneMask = ParseIntPart(parts, 3);
                            break;
                        case "w":
                            result.MemoryWarningLevel = ParseIntPart(parts, 0);
                            result.MemoryWarningAgeSeconds = ParsePart(parts, 1);
                            result.HighestMemoryWarningLevel = ParseIntPart(parts, 2);
                            break;
                        case "r": result.RssMB = ParsePart(parts, 0); break;
                        case "s": result.SwapMB = ParsePart(parts, 0); break;
                        case "p":
                            result.PssMB = ParsePart(parts, 0);
                            result.GraphicsMB = ParsePart(parts, 1);
                            result.NativeHeapMB = ParsePart(parts, 2);
                            result.PssSampleAgeSeconds = ParsePart(parts, 3);
                            break;
                        case "c":
                            result.GpuCacheUsedMB = ParsePart(parts, 0);
                            result.GpuCacheLimitMB = ParsePart(parts, 1);
                            result.GpuCacheSampleAgeSeconds = ParsePart(parts, 2);
                            break;
                        case "b":
                            result.BitmapMB = ParsePart(parts, 0);
                            result.TileSheetMB = ParsePart(parts, 1);
                            break;
                        case "f": result.SoundMB = ParsePart(parts, 0); break;
                        case "h": result.ManagedHeapMB = ParsePart(parts, 0); break;
                    }
                }
                summary = result;
                return true;
            }
            return false;
        }

        static long ParsePart(string[] parts, int index)
        {
            // An empty or non-numeric part also gives -1. Only an optional leading sign is
            // accepted, so spaces or thousands separators make the value unknown, and a stored -1
            // reads back the same as unknown.
            if (parts == null || index >= parts.Length)
                return -1;
            return long.TryParse(parts[index], System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out long value) ? value : -1;
        }

        static int ParseIntPart(string[] parts, int index)
        {
            long value = ParsePart(parts, index);
            // A value outside the int range becomes -1 instead of wrapping on the cast.
            return value >= int.MinValue && value <= int.MaxValue ? (int)value : -1;
        }

        public static string GameStateName(int gameState)
        {
            // Only codes 0 to 4 have names; anything else, including -1, reads as "unknown".
            switch (gameState)
            {
                case 0: return "none";
                case 1: return "game";
                case 2: return "replay";
                case 3: return "game-loading";
                case 4: return "replay-loading";
                default: return "unknown";
            }
        }

        public static string MemoryWarningName(int level)
        {
            // Level 3 gives "Critical" and 0 gives "none"; negative levels and levels above 5 give
            // "unknown".
            return level == 0 ? "none" : level >= 1 && level <= _memoryWarningLevelNames.Length ? _memoryWarningLevelNames[level - 1] : "unknown";
        }

        /// <summary>
        /// Human-readable report fragment.
        /// </summary>
        public string Describe(long exitUnixSeconds)
        {
            // Each group is preceded by "; " only when text already exists, via AppendSeparator,
            // so there is no leading separator and the result is empty when nothing is known.
            var sb = new System.Text.StringBuilder();

            if (GameState != -1)
            {
                sb.Append(GameStateName(GameState));
                // These two appear only when GameState is known. SecondsInGame is shown only when
                // zero or more, while SecondsSinceLoaded is shown for any value but -1, and Age
                // prints negatives as 0.
                if (SecondsInGame >= 0)
                    sb.Append(", ").Append(SecondsInGame.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" s in");
                if (SecondsSinceLoaded != -1)
                    sb.Append(", loaded ").Append(Age(SecondsSinceLoaded)).Append(" s before snapshot");
            }

            // Startup detail is nested under process age, so a known milestone mask is not
            // reported when ProcessAgeSeconds is -1.
            if (ProcessAgeSeconds != -1)
            {
                AppendSeparator(sb);
                sb.Append("process ")
                    .Append(Age(ProcessAgeSeconds))
                    .Append(" s");
                if (StartupMilestoneMask >= 0)
                {
                    sb.Append("; ");
                    if (IsStartupDone)
                    {
                        sb.Append("startup done");
                    }
                    else
                    {
                        // The value goes through GHStartupTimeline.Name, which returns "unknown"
                        // for a number outside its table.
                        sb.Append("startup at ").Append(GHStartupTimeline.Name((GHStartupMilestone)StartupMilestone));
                        if (StartupMilestoneAgeSeconds != -1)
                            sb.Append(' ').Append(Age(StartupMilestoneAgeSeconds)).Append(" s before snapshot");
                        // A mask with bits 1 to 5 set lists "activity, focused, main-page,
                        // startup-tasks, main-menu" here.
                        string missed = NotReachedMilestones();
                        if (missed.Length > 0)
                            sb.Append(", not reached: ").Append(missed);
                    }
                }
            }

            // Level 0 is a known "no warning" state and is reported; -1 and other negative levels
            // print nothing.
            if (MemoryWarningLevel == 0)
            {
                AppendSeparator(sb);
                sb.Append("no memory warning");
            }
            else if (MemoryWarningLevel > 0)
            {
                AppendSeparator(sb);
                sb.Append("warning ").Append(MemoryWarningName(MemoryWarningLevel));
                if (MemoryWarningAgeSeconds != -1)
                    sb.Append(' ').Append(Age(MemoryWarningAgeSeconds)).Append(" s before snapshot");
                if (HighestMemoryWarningLevel > 0)
                    sb.Append(", highest ").Append(MemoryWarningName(HighestMemoryWarningLevel));
            }

            // Either value alone opens this group; the missing one prints as "?" through Mb.
            if (RssMB != -1 || SwapMB != -1)
            {
                AppendSeparator(sb);
                sb.Append("rss ").Append(Mb(RssMB)).Append(" MB, swap ").Append(Mb(SwapMB)).Append(" MB");
            }
            // The graphics and native values print "?" when unknown, but the group appears only
            // once PssMB itself is known.
            if (PssMB != -1)
            {
                AppendSeparator(sb);
                sb.Append("pss ").Append(Mb(PssMB)).Append(" MB (graphics ").Append(Mb(GraphicsMB)).Append(", native ").Append(Mb(NativeHeapMB)).Append(')');
                if (PssSampleAgeSeconds != -1)
                    sb.Append(' ').Append(Age(PssSampleAgeSeconds)).Append(" s before snapshot");
            }
            if (GpuCacheUsedMB != -1 || GpuCacheLimitMB != -1)
            {
                AppendSeparator(sb);
                sb.Append("GPU cache ").Append(Mb(GpuCacheUsedMB)).Append(" / ").Append(Mb(GpuCacheLimitMB)).Append(" MB");
                if (GpuCacheSampleAgeSeconds != -1)
                    sb.Append(" sampled ").Append(Age(GpuCacheSampleAgeSeconds)).Append(" s before snapshot");
            }
            if (BitmapMB != -1)
            {
                AppendSeparator(sb);
                sb.Append("bitmaps ").Append(Mb(BitmapMB)).Append(" MB");
                if (TileSheetMB != -1)
                    sb.Append(" (tile sheets ").Append(Mb(TileSheetMB)).Append(')');
            }
            if (SoundMB != -1)
            {
                AppendSeparator(sb);
                sb.Append("sound ").Append(Mb(SoundMB)).Append(" MB");
            }
            if (ManagedHeapMB != -1)
            {
                AppendSeparator(sb);
                sb.Append("managed heap ").Append(Mb(ManagedHeapMB)).Append(" MB");
            }
            // Needs a positive exit time. Age clamps the difference to 0, so a snapshot stamped
            // after the exit time reads "0 s before exit".
            if (exitUnixSeconds > 0 && UnixSeconds != -1)
            {
                AppendSeparator(sb);
                sb.Append("snapshot ").Append(Age(exitUnixSeconds - UnixSeconds)).Append(" s before exit");
            }

            return sb.ToString();
        }

        bool IsStartupDone
        {
            // A mask of -1 has every bit set and would wrongly read as done, hence the explicit >=
            // 0 guard before the bit test.
            get { return StartupMilestoneMask >= 0 && (StartupMilestoneMask & (1 << (int)GHStartupMilestone.MainMenu)) != 0; }
        }

        string NotReachedMilestones()
        {
            var sb = new System.Text.StringBuilder();
            // Starting at 2 means bit 0 ("none") and bit 1 ("app-create") are never listed as
            // missing.
            for (int i = 2; i <= GHStartupTimeline.MaxMilestone; i++)
            {
                if ((StartupMilestoneMask & (1 << i)) == 0)
                {
                    if (sb.Length > 0)
                        sb.Append(", ");
                    sb.Append(GHStartupTimeline.Name((GHStartupMilestone)i));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Short startup state for event tags: "done", or the name of the last milestone reached;
        /// null when the startup state is unknown.
        /// </summary>
        public string StartupTagValue()
        {
            if (StartupMilestoneMask < 0)
                return null;
            if (IsStartupDone)
                return "done";
            // The raw StartupMilestone goes through Name, so -1 or any number outside its table
            // returns "unknown" rather than null.
            return GHStartupTimeline.Name((GHStartupMilestone)StartupMilestone);
        }

        static void AppendSeparator(System.Text.StringBuilder sb)
        {
            if (sb.Length > 0)
                sb.Append("; ");
        }

        static string Age(long seconds)
        {
            // Negative ages print as 0.
            return (seconds < 0 ? 0 : seconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        static string Mb(long value)
        {
            // Any negative size, including the -1 marker, prints as "?" so a missing measurement
            // never looks like 0 MB.
            return value >= 0 ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?";
        }

        /// <summary>
        /// True when the quantitative state matches, ignoring the snapshot time (which always
        /// differs between snapshots even when nothing underlying has changed).
        /// </summary>
        public bool ContentEquals(GHExitStateSummary other)
        {
            if (other == null)
                return false;
            return GameState == other.GameState
                && SecondsInGame == other.SecondsInGame
                && SecondsSinceLoaded == other.SecondsSinceLoaded
                && ProcessAgeSeconds == other.ProcessAgeSeconds
                && StartupMilestone == other.StartupMilestone
                && StartupMilestoneAgeSeconds == other.StartupMilestoneAgeSeconds
                && StartupMilestoneMask == other.StartupMilestoneMask
                && MemoryWarningLevel == other.MemoryWarningLevel
                && MemoryWarningAgeSeconds == other.MemoryWarningAgeSeconds
                && HighestMemoryWarningLevel == other.HighestMemoryWarningLevel
                && RssMB == other.RssMB
                && SwapMB == other.SwapMB
                && PssMB == other.PssMB
                && GraphicsMB == other.GraphicsMB
                && NativeHeapMB == other.NativeHeapMB
                && PssSampleAgeSeconds == other.PssSampleAgeSeconds
                && GpuCacheUsedMB == other.GpuCacheUsedMB
                && GpuCacheLimitMB == other.GpuCacheLimitMB
                && GpuCacheSampleAgeSeconds == other.GpuCacheSampleAgeSeconds
                && BitmapMB == other.BitmapMB
                && TileSheetMB == other.TileSheetMB
                && SoundMB == other.SoundMB
                && ManagedHeapMB == other.ManagedHeapMB;
        }

        /// <summary>
        /// Physical memory bucket as a plain-language description, from the OS-reported total
        /// in binary gigabytes.
        /// </summary>
        public static string MemoryBucket(ulong totalMemoryBytes)
        {
            if (totalMemoryBytes == 0)
                return "unknown";
            // 1073741824 is 2^30, one binary gigabyte. Each label names the upper end of its
            // range: 5.5 GB gives "6 GB", 7.9 GB gives "8 GB", and exactly 12 GB gives "16 GB+".
            double gb = totalMemoryBytes / 1073741824.0;
            if (gb < 2) return "2 GB or less";
            if (gb < 3) return "3 GB";
            if (gb < 4) return "4 GB";
            if (gb < 6) return "6 GB";
            if (gb < 8) return "8 GB";
            // Devices that report a little under 12 GB go into the 12 GB bucket.
            if (gb < 12) return "12 GB";
            return "16 GB+";
        }
    }
}
