using GnollHackM;

namespace GnollHackX
{
    /// <summary>
    /// One key press for the game's input: a character or control code (Key), or a special key,
    /// with the modifiers it came with.
    /// </summary>
    public readonly record struct GHKeyPress(int Key, GHSpecialKey SpecialKey, bool Ctrl, bool Alt, bool Shift);
}
