/*
 * Declares the managed side of the FMOD audio interop: flag and ordinal enums, structs with
 * sequential layout so their fields are marshalled in declaration order, delegate signatures for
 * native callbacks, and fixed constants. There is no behaviour here; these types only fix the
 * shapes and values that cross the native boundary.
 */
using System;
using System.Runtime.InteropServices;

namespace FMOD
{
    /// <summary>
    /// Flag values are single bits, so a state can combine them, for example CONNECTED | DEFAULT =
    /// 0x3.
    /// </summary>
    [Flags]
    public enum DRIVER_STATE : uint
    {
        CONNECTED = 0x00000001,
        DEFAULT = 0x00000002,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ASYNCREADINFO
    {
        public IntPtr handle;
        public uint offset;
        public uint sizebytes;
        public int priority;
        public IntPtr userdata;
        public IntPtr buffer;
        public uint bytesread;
        /// <summary>
        /// Stored as a delegate field, so marshalling turns it into a native function pointer
        /// inside the struct.
        /// </summary>
        public FILE_ASYNCDONE_FUNC done;
    }

    /// <summary>
    /// The bits fall into three groups: severity in the low bits, category from 0x100, and display
    /// options from 0x10000. Values from different groups are ORed together.
    /// </summary>
    [Flags]
    public enum DEBUG_FLAGS : uint
    {
        NONE = 0x00000000,
        ERROR = 0x00000001,
        WARNING = 0x00000002,
        LOG = 0x00000004,

        TYPE_MEMORY = 0x00000100,
        TYPE_FILE = 0x00000200,
        TYPE_CODEC = 0x00000400,
        TYPE_TRACE = 0x00000800,
        TYPE_VIRTUAL = 0x00001000,

        DISPLAY_TIMESTAMPS = 0x00010000,
        DISPLAY_LINENUMBERS = 0x00020000,
        DISPLAY_THREAD = 0x00040000,
    }

    public enum DEBUG_MODE
    {
        TTY, FILE, CALLBACK
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ATTRIBUTES_3D
    {
        public VECTOR position;
        public VECTOR velocity;
        public VECTOR forward;
        public VECTOR up;
    }

    /// <summary>
    /// MAX equals the number of members before it, so here it is 5 and can size arrays indexed by
    /// this enum.
    /// </summary>
    public enum DSPCONNECTION_TYPE
    {
        STANDARD, SIDECHAIN, SEND, SEND_SIDECHAIN, PREALLOCATED, MAX
    }

    /// <summary>
    /// file, func and message arrive as raw pointers, not strings, so a handler must convert them
    /// itself.
    /// </summary>
    public delegate RESULT DEBUG_CALLBACK(DEBUG_FLAGS flags, IntPtr file, int line, IntPtr func, IntPtr message);

    [StructLayout(LayoutKind.Sequential)]
    public struct CPU_USAGE
    {
        public float dsp;
        public float stream;
        public float geometry;
        public float update;
        public float convolution1;
        public float convolution2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct COMPLEX
    {
        public float real;
        public float imag;
    }

    /// <summary>
    /// MAX is 2 here, one past the last real kind.
    /// </summary>
    public enum CHANNELCONTROL_TYPE
    {
        CHANNEL,
        CHANNELGROUP,

        MAX
    }

    public enum CHANNELCONTROL_CALLBACK_TYPE
    {
        END,
        VIRTUALVOICE,
        SYNCPOINT,
        OCCLUSION,

        MAX
    }

    /// <summary>
    /// The negative values name fixed positions in a DSP chain, so they cannot clash with ordinary
    /// zero-based indexes.
    /// </summary>
    public struct CHANNELCONTROL_DSP_INDEX
    {
        public const int HEAD = -1;
        public const int FADER = -2;
        public const int TAIL = -3;
    }

    public delegate RESULT CHANNELCONTROL_CALLBACK(IntPtr channelcontrol, CHANNELCONTROL_TYPE controltype,
                                                   CHANNELCONTROL_CALLBACK_TYPE callbacktype, IntPtr commanddata1,
                                                   IntPtr commanddata2);

    public enum CHANNELORDER
    {
        DEFAULT,
        WAVEFORMAT,
        PROTOOLS,
        ALLMONO,
        ALLSTEREO,
        ALSA,

        MAX
    }

    public delegate IntPtr DSP_ALLOC_FUNC(uint size, MEMORY_TYPE type, IntPtr sourcestr);

    public enum DSP_CALLBACK_TYPE
    {
        DATAPARAMETERRELEASE,

        MAX
    }

    public delegate RESULT DSP_CALLBACK(IntPtr dsp, DSP_CALLBACK_TYPE type, IntPtr data);

    /// <summary>
    /// The callback is given the distance and returns a float that replaces the built-in
    /// attenuation for that channel control.
    /// </summary>
    public delegate float CB_3D_ROLLOFF_CALLBACK(IntPtr channelcontrol, float distance);

	public class VERSION
	{
		public const int number = 131860;
		public const string suffix = "";
		public const string dll = "fmod";
	}
    public class CONSTANTS
    {
        /// <summary>
        /// A fixed upper bound, used for example to size per-channel arrays.
        /// </summary>
        public const int MAX_CHANNEL_WIDTH = 32;
        public const int MAX_LISTENERS     = 8;
        public const int REVERB_MAXINSTANCES = 4;
        public const int MAX_SYSTEMS       = 8;
    }
}
