/*
 * Finds Linux evdev gamepad nodes under /dev/input, opens them directly and feeds their events
 * through a per-device GHEvdevDecoder into an IGHGamepadInputSink. Start checks eligibility from
 * the launch environment, opens an inotify watch and runs a first Rescan. Each Pump then handles
 * hot-plug (inotify records, or a rescan once per second without a watch), retries nodes whose
 * open was denied, reads every open device, runs the one-time hints and flushes the raw dump.
 * Probe handles every new node: it classifies the node from sysfs, opens it, probes it with
 * ioctls, calls ControllerAdded and applies a state snapshot. RemoveDevice and Stop close
 * descriptors and call ControllerRemoved. The class holds no locks and shares its scratch buffers
 * across all paths, so Start, Pump, Resync and Stop must not run concurrently.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

using GnollHackX;

namespace GnollHackM
{
    // Gamepad backend for Linux: reads /dev/input/event* directly (no libudev), so buttons,
    // triggers and sticks work even when no translated Xbox pad is available.
    //
    // Device hot-plug uses an inotify watch on /dev/input (IN_CREATE | IN_DELETE | IN_ATTRIB |
    // IN_MOVED_TO | IN_MOVED_FROM). A node whose open() is denied is retried with growing delays
    // for at most RetryWindowSeconds and then left to IN_ATTRIB. If inotify or the watch fails,
    // /dev/input is rescanned once per second instead.
    // Steam virtual gamepads take their style from the Steam virtual gamepad info file.
    // SYN_DROPPED is recovered from an EVIOCGKEY/EVIOCGABS snapshot (logged once per device).
    // GNOLLHACK_GAMEPAD_LOG=raw dumps the raw events to stderr.
    internal sealed class GHEvdevGamepadBackend : IGHGamepadBackend
    {
        private const string DeviceDirectory = "/dev/input";
        private const string SysClassInput = "/sys/class/input";
        /// <summary>
        /// Sizes _readBuffer, so one read() returns at most 64 whole events.
        /// </summary>
        private const int ReadBufferEvents = 64;
        /// <summary>
        /// DrainInotify uses the same cap. An EINTR retry also counts as one of the reads.
        /// </summary>
        private const int MaxReadsPerDevice = 32;             // at most this many reads per device per pump
        private const int MaxRawLines = 5000;                 // raw dump stops after this many lines
        /// <summary>
        /// Controller ids run from 1 to this value. AllocateControllerId wraps back to 1 after it.
        /// </summary>
        private const int MaxControllerId = 99;
        private const double RescanIntervalSeconds = 1.0;     // inotify-unavailable fallback rescan period
        private const double HintDelaySeconds = 10.0;         // one-time hint checks after start
        private const double RetryWindowSeconds = 60.0;       // denied nodes: retries stop afterwards
        private const double RetryIntervalSeconds = 5.0;      // after the listed delays: next denied retry

        // Denied-open retry delays, counted from the first denial; afterwards retries come every
        // RetryIntervalSeconds until RetryWindowSeconds is passed.
        private static readonly double[] RetryDelaysSeconds = new double[] { 0.25, 0.5, 1.0, 2.0, 4.0 };

        // Inner deadzones reported to the sink; physical controllers get a wider one.
        private const float InnerDeadzone = 0.15f;
        /// <summary>
        /// Used only for the AcceptPhysical verdict; every other accepted verdict reports
        /// InnerDeadzone. The raw-dump rest test always uses InnerDeadzone.
        /// </summary>
        private const float PhysicalInnerDeadzone = 0.24f;

        // The raw dump skips stick axis events that stay at rest and SYN_REPORT frames that have
        // no other lines.
        private sealed class OpenDevice
        {
            public string Path;            // /dev/input/eventN
            public string Node;            // eventN
            /// <summary>
            /// -1 means closed. CloseDeviceFd sets it, and the read and snapshot loops check it to
            /// stop work on a device that was removed meanwhile.
            /// </summary>
            public int Fd = -1;
            public int ControllerId;
            public long OpenedTicks;
            public GHEvdevDecoder Decoder;
            /// <summary>
            /// True when the kernel accepted EVIOCSCLOCKID; GHEvdevClock.ToTicks uses it to choose
            /// how event timestamps are converted.
            /// </summary>
            public bool MonotonicClock;
            public bool ClockFallbackLogged;
            /// <summary>
            /// Counts the resyncs needed after SYN_DROPPED; only the first one is logged.
            /// </summary>
            public int DroppedCount;
            public bool RawFrameHasLines;  // raw dump: any lines in the current frame?
            // Last axis values seen on the device.
            public readonly int[] RawAbs = new int[64];
        }

        /// <summary>
        /// Retry state for a node whose open() failed with EACCES or EPERM. It lives in _denied
        /// until the node disappears, is recreated, or opens.
        /// </summary>
        private sealed class DeniedNode
        {
            /// <summary>
            /// All retry times are offsets from this first denial, not from the previous attempt.
            /// </summary>
            public long FirstDeniedTicks;   // when open() was first denied
            public int Attempt;             // delays consumed
            public long NextRetryTicks;     // 0 = no timed retry scheduled
            public bool RetriesStopped;     // set once when the retry window ends
        }

        /// <summary>
        /// Null before Start and after Stop. Probe, ReadDevice and RemoveDevice call it without a
        /// null check, so they run only while started.
        /// </summary>
        private IGHGamepadInputSink _sink;
        private GHGamepadLaunchEnvironment _env;
        private bool _started;

        /// <summary>
        /// -1 means no watch; Pump then falls back to timed rescans. The watch can also be dropped
        /// later by a read error or IN_IGNORED.
        /// </summary>
        private int _inotifyFd = -1;
        /// <summary>
        /// Next candidate id. It is not reset by Stop, so a restarted backend continues the cycle.
        /// </summary>
        private int _nextControllerId = 1;

        private readonly List<OpenDevice> _devices = new List<OpenDevice>();
        // Nodes that exist but cannot be opened right now: keyed by /dev/input/eventN.
        private readonly Dictionary<string, DeniedNode> _denied = new Dictionary<string, DeniedNode>(StringComparer.Ordinal);
        // Probe rejections already logged once; identical re-probe results stay silent.
        private readonly Dictionary<string, string> _skipped = new Dictionary<string, string>(StringComparer.Ordinal);
        // Reusable scratch lists, cleared before use.
        private readonly List<string> _duePaths = new List<string>();

        private readonly StringBuilder _rawBatch = new StringBuilder();       // raw-dump lines until Pump's FlushRaw
        private bool _rawDump;
        /// <summary>
        /// Counts dumped lines for the life of this object. It is not reset by Start or Stop.
        /// </summary>
        private int _rawLines;
        private long _startTicks;
        /// <summary>
        /// Set at Start, so after a mid-run inotify failure the first fallback rescan happens on
        /// the next Pump.
        /// </summary>
        private long _lastRescanTicks;        // inotify fallback only
        /// <summary>
        /// Set by CheckHints so that the hints run only once per object.
        /// </summary>
        private bool _hintsChecked;
        private bool _sawSteamVirtual;
        private bool _sawValvePhysical;

        /// <summary>
        /// Cached parse of the Steam virtual gamepad info file, valid while the file's UTC write
        /// time equals _virtualGamepadInfoWriteTime.
        /// </summary>
        private GHSteamVirtualGamepadInfo _virtualGamepadInfo;
        private DateTime _virtualGamepadInfoWriteTime;
        /// <summary>
        /// Limits the read-error log to one line per object.
        /// </summary>
        private bool _virtualGamepadInfoErrorLogged;

        /// <summary>
        /// Holds exactly ReadBufferEvents events, so a short read can be recognized as a drained
        /// queue.
        /// </summary>
        private readonly byte[] _readBuffer = new byte[ReadBufferEvents * GHEvdevProtocol.EventSize];
        /// <summary>
        /// One read can return several variable-length inotify records; ParseInotifyRecords splits
        /// them.
        /// </summary>
        private readonly byte[] _inotifyBuffer = new byte[4096];
        private readonly List<GHInotifyRecord> _inotifyRecords = new List<GHInotifyRecord>();

        // Reused ioctl scratch buffers.
        private readonly byte[] _idBuffer = new byte[8];
        /// <summary>
        /// EVIOCGNAME copies at most the buffer length; the returned length goes to ParseName.
        /// </summary>
        private readonly byte[] _nameBuffer = new byte[256];
        /// <summary>
        /// 4 bytes = 32 property bits, matching the sysfs bitmap limit of 31 in
        /// TryReadSysfsCapabilities.
        /// </summary>
        private readonly byte[] _propBits = new byte[4];
        // Index 0 = EV_SYN, 1 = EV_KEY, 3 = EV_ABS (EVIOCGBIT type numbers).
        private readonly byte[] _eventTypeBits = new byte[4];
        /// <summary>
        /// 96 bytes = 768 key bits (codes 0..767), the same limit used when sysfs capabilities/key
        /// is parsed.
        /// </summary>
        private readonly byte[] _keyBits = new byte[96];
        /// <summary>
        /// 8 bytes = 64 abs bits (codes 0..63), which is why every axis loop and RawAbs stop at 63.
        /// </summary>
        private readonly byte[] _absBits = new byte[8];
        /// <summary>
        /// Fits one struct input_absinfo: six 32-bit fields (value, minimum, maximum, fuzz, flat,
        /// resolution).
        /// </summary>
        private readonly byte[] _absInfoBuffer = new byte[24];
        /// <summary>
        /// Same size as _keyBits, so EVIOCGKEY returns the pressed state of every key code the
        /// capability bitmap can name.
        /// </summary>
        private readonly byte[] _keyStateBuffer = new byte[96];
        /// <summary>
        /// Axis values handed to ApplySnapshot. Axes the layout lacks are sent as 0.
        /// </summary>
        private readonly int[] _absValues = new int[64];

        public string Name { get { return "evdev"; } }
        /// <summary>
        /// Writes to stderr and to the GnollHack log. A failing stderr write does not stop the log
        /// write.
        /// </summary>
        public static void WriteDeviceLog(string line)
        {
            try
            {
                Console.Error.WriteLine(line);
            }
            catch (Exception)
            {
                // Unwritable stderr: skip.
            }

            GHApp.MaybeWriteGHLog(line, false, null, false);
        }

        /// <summary>
        /// A second call while started returns true without re-reading the environment. Failures
        /// return false with a short reason in error.
        /// </summary>
        public bool Start(IGHGamepadInputSink sink, out string error)
        {
            error = null;
            if (_started)
                return true;
            if (sink == null)
            {
                error = "no sink";
                return false;
            }
            if (!BitConverter.IsLittleEndian)
            {
                error = "big-endian machine";
                return false;
            }

            // The environment reads variables and text files through these delegates; ReadTextFile
            // yields null rather than throwing.
            _env = GHGamepadLaunchEnvironment.Create(Environment.GetEnvironmentVariable, ReadTextFile, GHApp.IsSteamDeck);

            string rawLog = Environment.GetEnvironmentVariable("GNOLLHACK_GAMEPAD_LOG");
            // Only the value "raw", compared case-insensitively after trimming, enables the dump;
            // " RAW " enables it, "raw2" does not.
            _rawDump = rawLog != null && String.Equals(rawLog.Trim(), "raw", StringComparison.OrdinalIgnoreCase);
            string eligibilityReason;
            bool eligible = _env.IsEvdevEligible(out eligibilityReason);
            // The environment line is logged even when the backend refuses to start, so the reason
            // is visible in the log.
            WriteDeviceLog(FormatEnvironmentLine(eligible, eligibilityReason));
            if (!eligible)
            {
                error = eligibilityReason;
                return false;
            }

            // The sink and _started must be set before Rescan, because Probe calls
            // _sink.ControllerAdded for each device it opens.
            _sink = sink;
            _startTicks = Stopwatch.GetTimestamp();
            _lastRescanTicks = _startTicks;
            _started = true;
            // If setup throws, Stop closes any devices and the inotify descriptor opened so far,
            // reports their removal and clears _started before the exception is rethrown.
            try
            {
                OpenInotify();
                Rescan(_startTicks);
            }
            catch
            {
                Stop();
                throw;
            }

            return true;
        }

        /// <summary>
        /// Reads and throws away queued events without decoding them, so only RawAbs is updated. It
        /// then clears the decoder's pending state and applies a silent snapshot of the current key
        /// and axis state.
        /// </summary>
        public void Resync(long nowTicks)
        {
            if (!_started)
                return;
            // Runs backwards because ReadDevice can remove the current device after a read error.
            for (int i = _devices.Count - 1; i >= 0; i--)
            {
                // Skips an index that no longer exists if the list has shrunk during an earlier
                // step.
                if (i >= _devices.Count)
                    continue;
                OpenDevice dev = _devices[i];
                ReadDevice(dev, nowTicks, false);
                // ReadDevice may have closed the device; a closed device gets no snapshot.
                if (dev.Fd >= 0)
                {
                    dev.Decoder.DiscardPending();
                    TakeSnapshot(dev, nowTicks, true);
                }
            }
        }

        /// <summary>
        /// Builds the single "GAMEPAD env" log line written by Start.
        /// </summary>
        private string FormatEnvironmentLine(bool eligible, string reason)
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append("GAMEPAD env mode=").Append(_env.ModeText);
            sb.Append(" steamLaunch=").Append(_env.SteamLaunch ? "yes(" + _env.SteamLaunchSource + ")" : "no");
            sb.Append(" allowVirtual=").Append(_env.AllowSteamVirtualHint ? "1" : "0");
            sb.Append(" ignore=").Append(_env.Ignore.Describe(4));
            sb.Append(" except=").Append(_env.AllowOnly.Describe(4));
            sb.Append(" info=").Append(_env.VirtualGamepadInfoPath ?? "-");
            sb.Append(" container=").Append(DetectContainer());
            sb.Append(" deck=").Append(_env.IsSteamDeck ? "yes" : "no");
            sb.Append(" eligible=").Append(eligible ? "yes" : "no").Append(" (").Append(reason).Append(')');
            sb.Append(" raw=").Append(_rawDump ? "on" : "off");
            return sb.ToString();
        }

        /// <summary>
        /// Used only for the log line. The pressure-vessel directory is checked before the flatpak
        /// info file, so the first one found decides the result.
        /// </summary>
        private static string DetectContainer()
        {
            try
            {
                if (Directory.Exists("/run/pressure-vessel"))
                    return "pressure-vessel";
                if (File.Exists("/.flatpak-info"))
                    return "flatpak";
            }
            catch (Exception)
            {
                // Not determinable: skip.
            }
            return "none";
        }

        /// <summary>
        /// Returns null when the file is missing or any read fails. Both the launch environment and
        /// the sysfs reads depend on getting null instead of an exception.
        /// </summary>
        private static string ReadTextFile(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Safe to call when not started; it also serves as the cleanup path for a failed Start.
        /// Sink exceptions are swallowed so that every descriptor gets closed and every id
        /// reported, and pending raw lines are flushed before the sink is dropped.
        /// </summary>
        public void Stop()
        {
            for (int i = _devices.Count - 1; i >= 0; i--)
            {
                OpenDevice dev = _devices[i];
                CloseDeviceFd(dev);
                WriteDeviceLog("GAMEPAD dev " + dev.Node + " -closed stop cid=" + Format(dev.ControllerId));
                try
                {
                    if (_sink != null)
                        _sink.ControllerRemoved(dev.ControllerId);
                }
                catch (Exception)
                {
                    // A sink that cannot accept the "removed" notification is ignored.
                }
            }
            _devices.Clear();
            CloseInotify();
            _denied.Clear();
            _skipped.Clear();
            FlushRaw();
            _started = false;
            _sink = null;
        }

        /// <summary>
        /// Order matters. Hot-plug changes are applied first, so a deleted node is not read and a
        /// created node is read in the same pump. Due retries come next, then reads; hints and the
        /// raw flush come last.
        /// </summary>
        public void Pump(long nowTicks)
        {
            if (!_started)
                return;
            if (_inotifyFd >= 0)
            {
                DrainInotify(nowTicks);
            }
            else if (Seconds(_lastRescanTicks, nowTicks) >= RescanIntervalSeconds)
            {
                _lastRescanTicks = nowTicks;
                Rescan(nowTicks);
            }
            RetryDeniedNodes(nowTicks);

            // Backwards, because ReadDevice removes devices that fail to read.
            for (int i = _devices.Count - 1; i >= 0; i--)
            {
                if (i >= _devices.Count)
                    continue;
                ReadDevice(_devices[i], nowTicks, true);
            }

            if (!_hintsChecked && Seconds(_startTicks, nowTicks) >= HintDelaySeconds)
                CheckHints();

            FlushRaw();
        }
        private void OpenInotify()
        {
            // 0x80800 is 0x800 (IN_NONBLOCK) plus 0x80000 (IN_CLOEXEC). Non-blocking makes
            // DrainInotify see EAGAIN instead of stalling Pump.
            int fd = GHEvdevNative.InotifyInit1(0x80800); // IN_NONBLOCK | IN_CLOEXEC
            if (fd < 0)
            {
                WriteDeviceLog("GAMEPAD inotify_init1 failed: " + GHEvdevProtocol.GetErrnoName(GHEvdevNative.LastError) + "; rescanning every " + Format(RescanIntervalSeconds) + " s");
                return;
            }
            // IN_ATTRIB | IN_MOVED_FROM | IN_MOVED_TO | IN_CREATE | IN_DELETE
            int wd = GHEvdevNative.InotifyAddWatch(fd, DeviceDirectory, 0x3C4u);
            if (wd < 0)
            {
                // errno is saved before Close, which could overwrite it.
                int addError = GHEvdevNative.LastError;
                GHEvdevNative.Close(fd);
                WriteDeviceLog("GAMEPAD inotify_add_watch " + DeviceDirectory + " failed: " + GHEvdevProtocol.GetErrnoName(addError) + "; rescanning every " + Format(RescanIntervalSeconds) + " s");
                return;
            }
            _inotifyFd = fd;
        }

        private void CloseInotify()
        {
            // A kernel inotify watch belongs to its descriptor: closing it cancels the watch.
            int fd = _inotifyFd;
            // The field is cleared before closing, so no later call can reuse the closed
            // descriptor number.
            _inotifyFd = -1;
            if (fd >= 0)
                GHEvdevNative.Close(fd);
        }

        /// <summary>
        /// Reads until EAGAIN, end of data, or MaxReadsPerDevice reads. Any other read error closes
        /// the watch and switches Pump to timed rescans.
        /// </summary>
        private void DrainInotify(long nowTicks)
        {
            int reads = 0;
            while (_inotifyFd >= 0 && reads < MaxReadsPerDevice)
            {
                reads++;
                nint got = GHEvdevNative.Read(_inotifyFd, _inotifyBuffer, (nuint)_inotifyBuffer.Length);
                if (got < 0)
                {
                    int errno = GHEvdevNative.LastError;
                    if (errno == 4) // EINTR
                        continue;
                    if (errno == 11) // EAGAIN
                        return;
                    WriteDeviceLog("GAMEPAD inotify read failed: " + GHEvdevProtocol.GetErrnoName(errno) + "; rescanning every " + Format(RescanIntervalSeconds) + " s");
                    CloseInotify();
                    return;
                }
                if (got == 0)
                    return;

                // The record list is reused, so it must be cleared before each parse.
                _inotifyRecords.Clear();
                GHEvdevProtocol.ParseInotifyRecords(_inotifyBuffer, (int)got, _inotifyRecords);
                for (int i = 0; i < _inotifyRecords.Count; i++)
                    HandleInotifyRecord(_inotifyRecords[i], nowTicks);
            }
        }

        private void HandleInotifyRecord(GHInotifyRecord record, long nowTicks)
        {
            uint mask = record.Mask;
            // IN_Q_OVERFLOW means records were lost, so the directory state is rebuilt with a full
            // rescan instead of trusting individual records.
            if ((mask & 0x4000u) != 0) // IN_Q_OVERFLOW
            {
                WriteDeviceLog("GAMEPAD inotify queue overflow; rescanning");
                Rescan(nowTicks);
                return;
            }
            // IN_IGNORED means the kernel removed the watch. Closing the descriptor makes Pump
            // fall back to timed rescans.
            if ((mask & 0x8000u) != 0) // IN_IGNORED
            {
                WriteDeviceLog("GAMEPAD inotify watch on " + DeviceDirectory + " removed; rescanning every " + Format(RescanIntervalSeconds) + " s");
                CloseInotify();
                return;
            }
            // Directories and names that do not start with "event" are ignored, so only eventN
            // nodes are tracked.
            if ((mask & 0x40000000u) != 0 || record.Name == null || !record.Name.StartsWith("event", StringComparison.Ordinal)) // IN_ISDIR
                return;

            string path = DeviceDirectory + "/" + record.Name;
            OpenDevice dev = FindDevice(path);

            // 0x240 = IN_DELETE 0x200 + IN_MOVED_FROM 0x40. The delete and move-away tests come
            // first, so a record carrying both removal and creation bits is treated as a removal.
            if ((mask & 0x240u) != 0) // IN_DELETE | IN_MOVED_FROM
            {
                // The node is gone or renamed away: forget its bookkeeping and close an open device.
                _denied.Remove(path);
                _skipped.Remove(path);
                if (dev != null)
                    RemoveDevice(dev, "deleted", nowTicks);
            }
            else if ((mask & 0x100u) != 0) // IN_CREATE
            {
                // A new node under this name: an open device belongs to the old node.
                if (dev != null)
                    RemoveDevice(dev, "replaced", nowTicks);
                // Cleared so the new node starts a fresh retry schedule, and its first rejection
                // is logged again.
                _denied.Remove(path);
                _skipped.Remove(path);
                Probe(path, nowTicks);
            }
            else if ((mask & 0x84u) != 0) // IN_MOVED_TO | IN_ATTRIB
            {
                // Renamed into place or permissions fixed up: probe a node that is not open yet.
                if (dev == null)
                    Probe(path, nowTicks);
            }
        }

        // Directory scan used at start and by the inotify-unavailable fallback: closes nodes
        // that are gone, removes denied/skipped bookkeeping for nodes that are gone, and probes
        // the rest.
        private void Rescan(long nowTicks)
        {
            string[] paths;
            try
            {
                // Returns full paths such as /dev/input/event3, matching the form stored in
                // OpenDevice.Path and the dictionary keys.
                paths = Directory.GetFiles(DeviceDirectory, "event*");
            }
            catch (Exception ex)
            {
                WriteDeviceLog("GAMEPAD cannot list " + DeviceDirectory + ": " + ex.Message);
                paths = new string[0];
            }

            // Sorting by length first probes event2 before event10, so controller ids follow node
            // numbers on a fresh scan.
            Array.Sort(paths, NodePathComparison);
            for (int i = _devices.Count - 1; i >= 0; i--)
            {
                // Guards against the list having shrunk, since RemoveDevice calls into the sink.
                if (i < _devices.Count && Array.IndexOf(paths, _devices[i].Path) < 0)
                    RemoveDevice(_devices[i], "gone", nowTicks);
            }
            RemoveAbsentKeys(_denied, paths);
            RemoveAbsentKeys(_skipped, paths);

            for (int i = 0; i < paths.Length; i++)
            {
                // Denied nodes are probed here too. Every such probe goes through NoteDenied again
                // and uses up one more retry delay.
                if (FindDevice(paths[i]) == null)
                    Probe(paths[i], nowTicks);
            }
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because removing from a Dictionary
        /// while enumerating its Keys throws.
        /// </summary>
        private static void RemoveAbsentKeys<T>(Dictionary<string, T> dictionary, string[] paths)
        {
            if (dictionary.Count == 0)
                return;
            List<string> removable = null;
            foreach (string path in dictionary.Keys)
            {
                if (Array.IndexOf(paths, path) < 0)
                {
                    if (removable == null)
                        removable = new List<string>();
                    removable.Add(path);
                }
            }
            if (removable != null)
            {
                foreach (string path in removable)
                    dictionary.Remove(path);
            }
        }

        private OpenDevice FindDevice(string path)
        {
            for (int i = 0; i < _devices.Count; i++)
            {
                if (String.Equals(_devices[i].Path, path, StringComparison.Ordinal))
                    return _devices[i];
            }
            return null;
        }

        /// <summary>
        /// Nodes that sysfs rejects are never opened. An open that is denied is scheduled for
        /// retry, and a node that has vanished is dropped silently. A node that opens is probed
        /// with ioctls and, if accepted, registered with the sink.
        /// </summary>
        private void Probe(string path, long nowTicks)
        {
            string node = Path.GetFileName(path);

            // Cheap sysfs rejection first, before the node is opened.
            string sysName = ReadSysfs(node, "name");
            if (sysName != null)
                sysName = sysName.Trim();
            ushort sysVendor;
            ushort sysProduct;
            byte[] sysKeyBits;
            byte[] sysAbsBits;
            byte[] sysPropBits;
            // When sysfs lacks ids or bitmaps, classification waits for the ioctl data after
            // open(). A node that passes here is still classified again in ProbeOpenNode.
            if (TryReadSysfsCapabilities(node, out sysVendor, out sysProduct, out sysKeyBits, out sysAbsBits, out sysPropBits))
            {
                GHEvdevVerdict sysVerdict = GHEvdevDeviceFilter.Classify(sysVendor, sysProduct, sysKeyBits, sysAbsBits, sysPropBits, _env);
                NoteSeen(sysVendor, sysProduct, sysKeyBits, sysAbsBits, sysVerdict);
                if (!GHEvdevDeviceFilter.IsAccepted(sysVerdict))
                {
                    LogSkip(path, node, "skip id=" + Hex4(sysVendor) + ":" + Hex4(sysProduct)
                        + " name=\"" + (sysName ?? "?") + "\" verdict=" + GHEvdevDeviceFilter.GetVerdictName(sysVerdict) + " (sysfs)");
                    return;
                }
            }

            // 0x80800 is O_NONBLOCK 0x800 plus O_CLOEXEC 0x80000 with read-only access.
            // Non-blocking lets ReadDevice stop on EAGAIN.
            int fd = GHEvdevNative.Open(path, 0x80800); // O_NONBLOCK | O_CLOEXEC
            if (fd < 0)
            {
                int errno = GHEvdevNative.LastError;
                // 13 is EACCES and 1 is EPERM: the node exists but its permissions may still
                // change.
                if (errno == 13 || errno == 1) // EACCES, EPERM
                {
                    // Permissions not fixed up yet (a chmod or ACL may follow).
                    NoteDenied(path, node, sysName, errno, nowTicks);
                    return;
                }
                // Any other outcome ends the retry schedule for this path.
                _denied.Remove(path);
                if (errno == 2      // ENOENT
                    || errno == 6   // ENXIO
                    || errno == 19) // ENODEV
                    return;
                // Other open errors are logged through LogSkip, so a repeated identical failure is
                // logged only once.
                LogSkip(path, node, "open=" + GHEvdevProtocol.GetErrnoName(errno) + " sysname=\"" + (sysName ?? "?") + "\" verdict=skip");
                return;
            }

            _denied.Remove(path);
            OpenDevice opened = null;
            GHGamepadControllerInfo info = null;
            // Descriptor ownership: unless ProbeOpenNode returns a device, the finally block
            // closes fd, even when the probe throws.
            try
            {
                opened = ProbeOpenNode(path, node, fd, nowTicks, out info);
            }
            finally
            {
                if (opened == null)
                    GHEvdevNative.Close(fd);
            }

            if (opened != null)
            {
                // The device is listed before ControllerAdded, and the snapshot is applied after
                // the sink knows the id, so the initial state arrives for a registered controller.
                _devices.Add(opened);
                _sink.ControllerAdded(info);
                TakeSnapshot(opened, nowTicks, true);
            }
        }

        // EVIOCGKEY + EVIOCGABS snapshot of the current state (fresh descriptor, resync or
        // SYN_DROPPED recovery).
        private void TakeSnapshot(OpenDevice dev, long nowTicks, bool silent)
        {
            // A device closed by a failed read gets no snapshot.
            if (dev.Fd < 0)
                return;

            // On an EVIOCGKEY failure the buffer is zeroed again, so every key is reported as
            // released.
            Array.Clear(_keyStateBuffer, 0, _keyStateBuffer.Length);
            if (GHEvdevNative.Ioctl(dev.Fd, GHEvdevProtocol.EVIOCGKEY(_keyStateBuffer.Length), _keyStateBuffer) < 0)
                Array.Clear(_keyStateBuffer, 0, _keyStateBuffer.Length);

            GHEvdevLayout layout = dev.Decoder.Layout;
            for (int code = 0; code <= 63; code++)
            {
                _absValues[code] = 0;
                if (!layout.HasAxis(code))
                    continue;
                // Only axes in the layout are queried. If EVIOCGABS fails, the last value seen on
                // the event stream is used.
                _absValues[code] = GHEvdevNative.Ioctl(dev.Fd, GHEvdevProtocol.EVIOCGABS(code), _absInfoBuffer) >= 0
                    ? GHEvdevProtocol.ParseAbsInfo(_absInfoBuffer, 0).Value
                    : dev.RawAbs[code];
                // Keeps RawAbs equal to the snapshot, so the next raw-dump rest test compares
                // against it.
                dev.RawAbs[code] = _absValues[code];
            }

            dev.Decoder.ApplySnapshot(_keyStateBuffer, _absValues, nowTicks, _sink, silent);
        }

        /// <summary>
        /// Returns null after logging when a required ioctl fails or the device is rejected; Probe
        /// then closes fd. EVIOCGID, EVIOCGNAME and the three EVIOCGBIT calls are required;
        /// EVIOCGPROP is optional.
        /// </summary>
        private OpenDevice ProbeOpenNode(string path, string node, int fd, long nowTicks, out GHGamepadControllerInfo info)
        {
            info = null;

            if (GHEvdevNative.Ioctl(fd, GHEvdevProtocol.EVIOCGID, _idBuffer) < 0)
            {
                LogProbeFailed(path, node, "EVIOCGID");
                return null;
            }
            GHEvdevInputId inputId = GHEvdevProtocol.ParseInputId(_idBuffer, 0);

            // Cleared first; the length returned by the ioctl tells ParseName how many bytes are
            // valid.
            Array.Clear(_nameBuffer, 0, _nameBuffer.Length);
            int nameLen = GHEvdevNative.Ioctl(fd, GHEvdevProtocol.EVIOCGNAME(_nameBuffer.Length), _nameBuffer);
            if (nameLen < 0)
            {
                LogProbeFailed(path, node, "EVIOCGNAME");
                return null;
            }
            string name = GHEvdevProtocol.ParseName(_nameBuffer, 0, nameLen);

            // Missing INPUT_PROP_* ioctl: continue with props unknown.
            Array.Clear(_propBits, 0, _propBits.Length);
            // When props are unavailable, Classify receives null instead of a zeroed bitmap.
            bool hasProps = GHEvdevNative.Ioctl(fd, GHEvdevProtocol.EVIOCGPROP(_propBits.Length), _propBits) >= 0;

            // Bitmaps are cleared because the kernel may fill fewer bytes than the buffer holds,
            // and leftover bits from the last probed node must not leak in.
            Array.Clear(_eventTypeBits, 0, _eventTypeBits.Length);
            Array.Clear(_keyBits, 0, _keyBits.Length);
            Array.Clear(_absBits, 0, _absBits.Length);
            if (GHEvdevNative.Ioctl(fd, GHEvdevProtocol.EVIOCGBIT(0, _eventTypeBits.Length), _eventTypeBits) < 0)
            {
                LogProbeFailed(path, node, "EVIOCGBIT(0)");
                return null;
            }
            if (GHEvdevNative.Ioctl(fd, GHEvdevProtocol.EVIOCGBIT(GHEvdevProtocol.EV_KEY, _keyBits.Length), _keyBits) < 0)
            {
                LogProbeFailed(path, node, "EVIOCGBIT(EV_KEY)");
                return null;
            }
            if (GHEvdevNative.Ioctl(fd, GHEvdevProtocol.EVIOCGBIT(GHEvdevProtocol.EV_ABS, _absBits.Length), _absBits) < 0)
            {
                LogProbeFailed(path, node, "EVIOCGBIT(EV_ABS)");
                return null;
            }

            // Classified again with the ioctl data. This is the result that decides, even when
            // sysfs already accepted the node.
            GHEvdevVerdict verdict = GHEvdevDeviceFilter.Classify(inputId.Vendor, inputId.Product, _keyBits, _absBits, hasProps ? _propBits : null, _env);
            NoteSeen(inputId.Vendor, inputId.Product, _keyBits, _absBits, verdict);
            // Four lowercase hex digits each; bus 3 and vendor 0x1234 print as "0003:1234:…".
            string idText = Hex4(inputId.BusType) + ":" + Hex4(inputId.Vendor) + ":" + Hex4(inputId.Product) + ":" + Hex4(inputId.Version);
            string counts = " keys=" + Format(GHEvdevProtocol.CountBits(_keyBits)) + " abs=" + Format(GHEvdevProtocol.CountBits(_absBits));
            if (!GHEvdevDeviceFilter.IsAccepted(verdict))
            {
                LogSkip(path, node, "skip id=" + idText + " name=\"" + name + "\"" + counts + " verdict=" + GHEvdevDeviceFilter.GetVerdictName(verdict));
                return null;
            }

            // Ask for CLOCK_MONOTONIC event timestamps; if refused, events keep CLOCK_REALTIME.
            int monotonic = 1;
            // The value 1 selects CLOCK_MONOTONIC, and a return of 0 means the kernel accepted it.
            bool monotonicClock = GHEvdevNative.Ioctl(fd, GHEvdevProtocol.EVIOCSCLOCKID, ref monotonic) == 0;
            string timeClock = monotonicClock ? "monotonic" : "realtime(" + GHEvdevProtocol.GetErrnoName(GHEvdevNative.LastError) + ")";

            // Probe dump: per-abs ranges; also seeds the per-device axis values.
            StringBuilder capabilityText = new StringBuilder();
            // Entries for absent axes or failed EVIOCGABS calls keep default zeros; both the
            // layout and RawAbs see them that way.
            GHEvdevAbsInfo[] absInfo = new GHEvdevAbsInfo[64];
            for (int code = 0; code <= 63; code++)
            {
                if (!GHEvdevProtocol.TestBit(_absBits, code))
                    continue;
                // Appends, per axis, text such as "=-32768..32767", plus "/f16/128" when fuzz or
                // flat is nonzero.
                capabilityText.Append(' ').Append(GHEvdevProtocol.GetAxisName(code)).Append('=');
                if (GHEvdevNative.Ioctl(fd, GHEvdevProtocol.EVIOCGABS(code), _absInfoBuffer) < 0)
                {
                    capabilityText.Append('?');
                    continue;
                }
                GHEvdevAbsInfo ai = GHEvdevProtocol.ParseAbsInfo(_absInfoBuffer, 0);
                absInfo[code] = ai;
                capabilityText.Append(Format(ai.Minimum)).Append("..").Append(Format(ai.Maximum));
                if (ai.Fuzz != 0 || ai.Flat != 0)
                    capabilityText.Append("/f").Append(Format(ai.Fuzz)).Append('/').Append(Format(ai.Flat));
            }
            string profileDetail = null;
            GHGamepadStyle style;
            // A Steam virtual pad's style comes from its slot entry in the info file, with a
            // fallback in ResolveStyle; any other device's style comes from its vendor and product
            // ids.
            if (verdict == GHEvdevVerdict.AcceptSteamVirtual)
            {
                int slot = GHSteamVirtualGamepadInfo.GetSlotFromDeviceName(name);
                GHSteamVirtualGamepadInfo virtualGamepadInfo = LoadVirtualGamepadInfo();
                GHSteamVirtualGamepadSlot slotInfo = virtualGamepadInfo != null ? virtualGamepadInfo.GetSlot(slot) : null;
                style = GHSteamVirtualGamepadInfo.ResolveStyle(slotInfo, slot, _env.IsSteamDeck);
                profileDetail = GHSteamVirtualGamepadInfo.Describe(slotInfo, slot);
            }
            else
            {
                style = GHSteamVirtualGamepadInfo.GetStyle(inputId.Vendor, inputId.Product);
            }
            // The id is allocated only after acceptance, so rejected nodes do not use up ids.
            int controllerId = AllocateControllerId();
            info = new GHGamepadControllerInfo();
            info.Id = controllerId;
            info.Name = name;
            info.BackendName = Name;
            info.Details = node + " " + Hex4(inputId.Vendor) + ":" + Hex4(inputId.Product) + (profileDetail != null ? " " + profileDetail : "");
            info.Style = style;
            // The capabilities reported to the sink come from this layout, which the decoder also
            // uses.
            GHEvdevLayout layout = GHEvdevLayout.Create(_keyBits, _absBits, absInfo, inputId.Vendor);
            info.Capabilities = layout.Capabilities;
            info.IsAuxiliary = false;
            info.InnerDeadzone = verdict == GHEvdevVerdict.AcceptPhysical ? PhysicalInnerDeadzone : InnerDeadzone;

            OpenDevice dev = new OpenDevice();
            dev.Path = path;
            dev.Node = node;
            dev.Fd = fd;
            dev.ControllerId = controllerId;
            dev.OpenedTicks = nowTicks;
            dev.Decoder = new GHEvdevDecoder(layout, controllerId);
            dev.MonotonicClock = monotonicClock;
            // Seeds the stream-side axis values from the probe. Axes without data start at 0.
            for (int code = 0; code <= 63; code++)
                dev.RawAbs[code] = absInfo[code].Value;
            // Clears any earlier rejection, so a later rejection of this path is logged again.
            _skipped.Remove(path);

            WriteDeviceLog("GAMEPAD dev " + node + " +open id=" + idText + " name=\"" + name + "\"" + counts
                + " verdict=" + GHEvdevDeviceFilter.GetVerdictName(verdict) + (profileDetail != null ? " " + profileDetail : "")
                + capabilityText.ToString() + " clock=" + timeClock + " style=" + style.ToString() + " cid=" + Format(controllerId));
            return dev;
        }

        /// <summary>
        /// Reads LastError right away, so it must be called straight after the failed ioctl, before
        /// any other native call.
        /// </summary>
        private void LogProbeFailed(string path, string node, string request)
        {
            LogSkip(path, node, "probe-failed " + request + " " + GHEvdevProtocol.GetErrnoName(GHEvdevNative.LastError) + " verdict=skip");
        }

        // Probe rejections are logged once per path and changed probe line; identical re-probes
        // stay silent.
        private void LogSkip(string path, string node, string text)
        {
            // For example, a node that fails EVIOCGID twice in a row logs once; a different
            // verdict on the next probe logs again. _skipped is cleared on delete, create, rescan
            // absence and Stop.
            string line = "GAMEPAD dev " + node + " " + text;
            string previous;
            if (_skipped.TryGetValue(path, out previous) && String.Equals(previous, line, StringComparison.Ordinal))
                return;
            _skipped[path] = line;
            WriteDeviceLog(line);
        }

        // Facts for the one-time hint checks after start.
        private void NoteSeen(ushort vendor, ushort product, byte[] keyBits, byte[] absBits, GHEvdevVerdict verdict)
        {
            // Any Steam virtual pad counts, accepted or not; the check returns early so it never
            // also counts as a Valve physical device.
            if (GHEvdevDeviceFilter.IsSteamVirtualGamepad(vendor, product))
            {
                _sawSteamVirtual = true;
                return;
            }
            // Set only for a Valve device that was rejected but still looks like a gamepad.
            if (vendor == GHSteamVirtualGamepadInfo.ValveVendorId && !GHEvdevDeviceFilter.IsAccepted(verdict) && GHEvdevDeviceFilter.IsGamepadLike(keyBits, absBits))
                _sawValvePhysical = true;
        }

        // Two one-time diagnostic hints: Steam virtual gamepad missing on a Steam Deck, and only a
        // rejected Valve physical device present.
        private void CheckHints()
        {
            // Set first, so the hints run once even if one of the log writes fails.
            _hintsChecked = true;
            // Checked only when the environment allows Steam virtual pads; otherwise their absence
            // is expected.
            if (_env.IsSteamDeck && _env.AllowSteamVirtual && !_sawSteamVirtual)
                WriteDeviceLog("GAMEPAD hint: no Steam virtual gamepad (GnollHack's Steam Input layout is not a gamepad layout?)");
            if (_devices.Count == 0 && _sawValvePhysical)
                WriteDeviceLog("GAMEPAD hint: only valve-physical device present (Steam Input off?)");
        }

        // The first denial of a node is logged once; retries are scheduled from that first
        // denial until the retry window ends.
        private void NoteDenied(string path, string node, string sysName, int errno, long nowTicks)
        {
            DeniedNode denied;
            if (!_denied.TryGetValue(path, out denied))
            {
                denied = new DeniedNode();
                denied.FirstDeniedTicks = nowTicks;
                _denied[path] = denied;
                WriteDeviceLog("GAMEPAD dev " + node + " open=" + GHEvdevProtocol.GetErrnoName(errno) + " sysname=\"" + (sysName ?? "?") + "\" verdict=skip (retrying)");
            }
            if (denied.RetriesStopped)
                return;

            // Worked example: the delays put retries at 0.25, 0.5, 1, 2 and 4 s after the first
            // denial. After that the delay is the time elapsed plus 5 s, so a retry at 4 s gives 9
            // s. A retry at 56 s gives 61 s, which is past the 60 s window, so retries stop.
            double delay = denied.Attempt < RetryDelaysSeconds.Length
                ? RetryDelaysSeconds[denied.Attempt]
                : Seconds(denied.FirstDeniedTicks, nowTicks) + RetryIntervalSeconds;
            denied.Attempt++;
            if (delay > RetryWindowSeconds)
            {
                // A NextRetryTicks of 0 keeps RetryDeniedNodes from picking the node again; only
                // IN_ATTRIB, moves or rescans probe it after this.
                denied.NextRetryTicks = 0;
                denied.RetriesStopped = true;
                WriteDeviceLog("GAMEPAD dev " + node + " open=" + GHEvdevProtocol.GetErrnoName(errno) + " retries stopped; waiting for IN_ATTRIB");
                return;
            }
            // An absolute time measured from the first denial, not from now.
            denied.NextRetryTicks = denied.FirstDeniedTicks + (long)(delay * Stopwatch.Frequency);
        }

        private void RetryDeniedNodes(long nowTicks)
        {
            if (_denied.Count == 0)
                return;
            // Due paths are gathered first because Probe changes _denied (Remove or NoteDenied)
            // and would break the enumeration.
            _duePaths.Clear();
            foreach (KeyValuePair<string, DeniedNode> entry in _denied)
            {
                if (entry.Value.NextRetryTicks != 0 && nowTicks >= entry.Value.NextRetryTicks)
                    _duePaths.Add(entry.Key);
            }
            for (int i = 0; i < _duePaths.Count; i++)
            {
                // A path that is already open, for example after an IN_ATTRIB probe, is skipped.
                if (FindDevice(_duePaths[i]) == null)
                    Probe(_duePaths[i], nowTicks);
            }
            _duePaths.Clear();
        }

        // ------------------------------------------------------------------ reading

        private void ReadDevice(OpenDevice dev, long nowTicks, bool decode)
        {
            // Reads at most MaxReadsPerDevice batches of up to ReadBufferEvents events, so one
            // busy device cannot stall the pump.
            int reads = 0;
            while (dev.Fd >= 0 && reads < MaxReadsPerDevice)
            {
                reads++;
                nint got = GHEvdevNative.Read(dev.Fd, _readBuffer, (nuint)_readBuffer.Length);
                if (got < 0)
                {
                    int errno = GHEvdevNative.LastError;
                    if (errno == 4)
                        continue; // EINTR: retried
                    if (errno == 11)
                        break; // EAGAIN: no more events now
                    // 19 is ENODEV (unplug) and 5 is EIO. These get only the removal line; other
                    // errors also get a failure line.
                    if (errno != 19 && errno != 5)
                        WriteDeviceLog("GAMEPAD dev " + dev.Node + " read failed: " + GHEvdevProtocol.GetErrnoName(errno) + "; closing");
                    RemoveDevice(dev, GHEvdevProtocol.GetErrnoName(errno), nowTicks);
                    return; // ENODEV (unplug), EIO or other errors: device closed
                }
                if (got == 0)
                    break;
                // One timestamp per batch; it is the fallback when an event's own time is not
                // usable.
                long readTicks = Stopwatch.GetTimestamp();

                // Integer division; the kernel returns whole events, so normally no bytes are left
                // over.
                int count = (int)got / GHEvdevProtocol.EventSize;
                for (int i = 0; i < count; i++)
                {
                    GHEvdevInputEvent e = GHEvdevProtocol.ParseInputEvent(_readBuffer, i * GHEvdevProtocol.EventSize);
                    // With decode false (used by Resync), events are neither fed nor dumped; only
                    // RawAbs changes below.
                    if (decode)
                    {
                        if (_rawDump)
                            AppendRaw(dev, e);
                        dev.Decoder.Feed(e, ToEventTicks(dev, e, readTicks), _sink);
                    }

                    // Updated after AppendRaw, so the rest test there compares the previous value
                    // with the new one.
                    if (e.Type == GHEvdevProtocol.EV_ABS && e.Code <= 63)
                        dev.RawAbs[e.Code] = e.Value;
                }

                // A read shorter than the buffer means the kernel queue is empty, which saves one
                // EAGAIN round trip.
                if (got < _readBuffer.Length)
                    break; // a partial batch drained the pending queue
            }

            // The decoder asks for resync after SYN_DROPPED. The snapshot is not silent, unlike
            // the ones taken on open and in Resync.
            if (decode && dev.Fd >= 0 && dev.Decoder.NeedsResync)
            {
                dev.DroppedCount++;
                if (dev.DroppedCount == 1)
                    WriteDeviceLog("GAMEPAD dev " + dev.Node + " SYN_DROPPED; resynchronizing from a snapshot (logged once per device)");
                TakeSnapshot(dev, nowTicks, false);
            }
        }

        // Converts an event timestamp to Stopwatch ticks; when GHEvdevClock falls back to the
        // read time, this is logged once per device.
        private long ToEventTicks(OpenDevice dev, GHEvdevInputEvent e, long readTicks)
        {
            bool outside;
            // outside is set when GHEvdevClock uses the read time instead of the event's own
            // timestamp.
            long ticks = GHEvdevClock.ToTicks(e.Seconds, e.Microseconds, dev.MonotonicClock, readTicks, Stopwatch.Frequency, out outside);
            if (outside && !dev.ClockFallbackLogged)
            {
                dev.ClockFallbackLogged = true;
                WriteDeviceLog("GAMEPAD dev " + dev.Node + " event timestamps fall back to the read time (" + (dev.MonotonicClock ? "outside the last second" : "no monotonic clock") + "; logged once per device)");
            }
            return ticks;
        }

        private void AppendRaw(OpenDevice dev, GHEvdevInputEvent e)
        {
            if (e.Type == GHEvdevProtocol.EV_ABS && e.Code <= 63)
            {
                // Stick axis events that stay at rest are suppressed.
                GHEvdevLayout layout = dev.Decoder.Layout;
                // Dropped only when both the previous and the new value are at rest, so a stick
                // returning to center is still dumped.
                if (layout.IsStickAxisAtRest(e.Code, dev.RawAbs[e.Code], InnerDeadzone)
                    && layout.IsStickAxisAtRest(e.Code, e.Value, InnerDeadzone))
                    return;
            }

            // A SYN_REPORT whose frame produced no lines is dropped, and every SYN_REPORT resets
            // the frame flag for the next frame.
            bool isFrameTerminator = e.Type == GHEvdevProtocol.EV_SYN && e.Code == GHEvdevProtocol.SYN_REPORT;
            if (isFrameTerminator)
            {
                // A frame with only suppressed events: nothing to report.
                bool hadLines = dev.RawFrameHasLines;
                dev.RawFrameHasLines = false;
                if (!hadLines)
                    return;
            }

            // At the limit one final notice is written and the dump is switched off, so this
            // branch runs once.
            if (_rawLines >= MaxRawLines)
            {
                _rawBatch.Append("GAMEPAD raw dump stopped after ").Append(MaxRawLines).Append(" lines\n");
                _rawDump = false;
                return;
            }
            // Example line: Seconds 12, Microseconds 345 and code 5 print "t=12.000345" and
            // "code=0x005".
            _rawBatch.Append("GAMEPAD raw cid=").Append(dev.ControllerId)
                .Append(" t=").Append(e.Seconds).Append('.').Append(e.Microseconds.ToString("D6", CultureInfo.InvariantCulture))
                .Append(" type=").Append(e.Type)
                .Append(" code=0x").Append(e.Code.ToString("x3", CultureInfo.InvariantCulture))
                .Append(" value=").Append(e.Value).Append('\n');
            _rawLines++;
            if (!isFrameTerminator)
                dev.RawFrameHasLines = true;
        }

        // Writes a Pump's raw lines to stderr in one batch.
        private void FlushRaw()
        {
            // One write per Pump instead of one per event; the batch is cleared even when the
            // write fails.
            if (_rawBatch.Length == 0)
                return;
            try
            {
                Console.Error.Write(_rawBatch.ToString());
            }
            catch (Exception)
            {
                // Unwritable/closed stderr: the batch is dropped.
            }
            _rawBatch.Clear();
        }

        // ------------------------------------------------------------------ removal

        private void RemoveDevice(OpenDevice dev, string reason, long nowTicks)
        {
            // The descriptor is closed first so that loops still holding this device see Fd -1.
            // Unlike in Stop, an exception from the sink here propagates to the caller.
            CloseDeviceFd(dev);
            _devices.Remove(dev);
            WriteDeviceLog("GAMEPAD dev " + dev.Node + " -removed " + reason + " cid=" + Format(dev.ControllerId) + " after " + Seconds(dev.OpenedTicks, nowTicks).ToString("F1", CultureInfo.InvariantCulture) + " s");
            _sink.ControllerRemoved(dev.ControllerId);
        }

        private static void CloseDeviceFd(OpenDevice dev)
        {
            // The field is cleared before the close, so a second call cannot close a reused
            // descriptor number.
            int fd = dev.Fd;
            dev.Fd = -1;
            if (fd >= 0)
                GHEvdevNative.Close(fd);
        }

        // Ids cycle through 1..MaxControllerId, skipping ids still in use.
        private int AllocateControllerId()
        {
            // Round robin: with _nextControllerId at 99, id 99 is tried and the next candidate
            // wraps to 1. At most MaxControllerId candidates are tried.
            for (int attempt = 0; attempt < MaxControllerId; attempt++)
            {
                int id = _nextControllerId;
                _nextControllerId = id >= MaxControllerId ? 1 : id + 1;
                if (!IsControllerIdInUse(id))
                    return id;
            }
            return _nextControllerId;
        }

        private bool IsControllerIdInUse(int id)
        {
            for (int i = 0; i < _devices.Count; i++)
            {
                if (_devices[i].ControllerId == id)
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ Steam virtual gamepad profile

        private GHSteamVirtualGamepadInfo LoadVirtualGamepadInfo()
        {
            // A null path means the environment has no info file; callers then resolve style from
            // the slot alone.
            string path = _env.VirtualGamepadInfoPath;
            if (path == null)
                return null;
            try
            {
                // Cached until the file's write time changes.
                DateTime writeTime = File.GetLastWriteTimeUtc(path);
                // Re-parsed only when the UTC write time differs. If Parse throws, the old cache
                // stays and null is returned.
                if (_virtualGamepadInfo == null || writeTime != _virtualGamepadInfoWriteTime)
                {
                    _virtualGamepadInfo = GHSteamVirtualGamepadInfo.Parse(File.ReadAllText(path));
                    _virtualGamepadInfoWriteTime = writeTime;
                }
                return _virtualGamepadInfo;
            }
            catch (Exception ex)
            {
                if (!_virtualGamepadInfoErrorLogged)
                {
                    _virtualGamepadInfoErrorLogged = true;
                    WriteDeviceLog("GAMEPAD cannot read " + path + ": " + ex.Message);
                }
                return null;
            }
        }

        // ------------------------------------------------------------------ sysfs

        private static string ReadSysfs(string node, string relativePath)
        {
            // Sysfs attributes are read from the device directory under /sys/class/input/eventN;
            // null means missing or unreadable.
            return ReadTextFile(SysClassInput + "/" + node + "/device/" + relativePath);
        }

        // Descriptors only (no event-node open()); false if id/vendor, id/product, or the key or
        // abs capabilities bitmap is missing (probe instead).
        private static bool TryReadSysfsCapabilities(string node, out ushort vendor, out ushort product, out byte[] keyBits, out byte[] absBits, out byte[] propBits)
        {
            // vendor is assigned by the first TryParseSysfsHex16 call, so only the other outputs
            // need defaults here.
            product = 0;
            keyBits = null;
            absBits = null;
            propBits = null;
            if (!GHEvdevProtocol.TryParseSysfsHex16(ReadSysfs(node, "id/vendor"), out vendor)
                || !GHEvdevProtocol.TryParseSysfsHex16(ReadSysfs(node, "id/product"), out product))
                return false;
            // Bit limits 767, 63 and 31 match the 96, 8 and 4 byte ioctl buffers, so both paths
            // hand Classify equal-sized data.
            keyBits = GHEvdevProtocol.ParseSysfsBitmap(ReadSysfs(node, "capabilities/key"), 767);
            absBits = GHEvdevProtocol.ParseSysfsBitmap(ReadSysfs(node, "capabilities/abs"), 63);
            if (keyBits == null || absBits == null)
                return false;
            // Properties are optional: a missing file leaves propBits as returned by the parser
            // and still returns true.
            propBits = GHEvdevProtocol.ParseSysfsBitmap(ReadSysfs(node, "properties"), 31);
            return true;
        }

        // ------------------------------------------------------------------ small helpers

        private static double Seconds(long fromTicks, long toTicks)
        {
            // Negative when toTicks is earlier; callers only compare it against positive
            // thresholds.
            return (double)(toTicks - fromTicks) / Stopwatch.Frequency;
        }

        private static string Hex4(ushort value)
        {
            // Always four lowercase digits; 0x45e prints as "045e".
            return value.ToString("x4", CultureInfo.InvariantCulture);
        }

        private static string Format(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Format(double value)
        {
            // At most two decimals, with trailing zeros dropped: 0.25 prints "0.25" and 1.0 prints
            // "1".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static readonly Comparison<string> NodePathComparison = delegate(string left, string right)
        {
            // Shorter paths sort first: "event2" comes before "event10"; paths of equal length
            // compare ordinally.
            return left.Length == right.Length ? String.CompareOrdinal(left, right) : left.Length.CompareTo(right.Length);
        };
    }
}
