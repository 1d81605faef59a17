// Stand-in for the FMOD C# binding (not served here): the result code, memory type and file
// callback that the binding fragment in src/FMOD/FMOD.cs names. No native FMOD is loaded.
using System;

namespace FMOD
{
    /// <summary>What a binding call or callback reports; OK is success.</summary>
    public enum RESULT
    {
        OK,
    }

    /// <summary>The kind of memory that an allocation callback is asked for.</summary>
    [Flags]
    public enum MEMORY_TYPE : uint
    {
        NORMAL = 0x00000000,
    }

    /// <summary>Called when an asynchronous file read (ASYNCREADINFO.done) has finished.</summary>
    public delegate void FILE_ASYNCDONE_FUNC(IntPtr info, RESULT result);
}
