namespace GnollHackM
{
    /// <summary>
    /// The keys that reach the game as keys rather than as characters. The letters, digits and
    /// keypad digits each run contiguous and in order: the keyboard adds offsets to A, Digit0 and
    /// NumberPad0.
    /// </summary>
    public enum GHSpecialKey
    {
        None = 0,
        Escape,
        Enter,
        Tab,
        Space,
        Left,
        Up,
        Right,
        Down,
        Home,
        End,
        PageUp,
        PageDown,
        Add,
        Subtract,
        Decimal,
        Plus,
        Minus,
        Comma,
        Period,
        F1,
        F8,
        F10,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        NumberPad0, NumberPad1, NumberPad2, NumberPad3, NumberPad4, NumberPad5, NumberPad6, NumberPad7, NumberPad8, NumberPad9,
    }

    /// <summary>How a key pressed with the macOS Option key is taken.</summary>
    public enum GHMacOptionKeyKind
    {
        /// <summary>The key keeps its default handling.</summary>
        Default = 0,
        /// <summary>The character that Option produced is typed as text.</summary>
        Text,
        /// <summary>Option acts as Meta on a letter.</summary>
        MetaLetter,
    }
}
