namespace GnollHackX
{
    /// <summary>
    /// One entry of a gamepad hint strip: the button (or a pair of buttons, such as LB / RB) and
    /// the text after its badge. Drawn by GHGamepadHintRenderer.
    /// </summary>
    public readonly struct GHGamepadHint
    {
        public GHGamepadButton Button { get; }
        public string Label { get; }
        /// <summary>The button is to be held rather than pressed.</summary>
        public bool Hold { get; }
        public bool HasButton2 { get; }
        public GHGamepadButton Button2 { get; }
        /// <summary>The control group that a symbol hint names (ForSymbol); null for a button hint.</summary>
        public GHGamepadHintSymbol? Symbol { get; }
        /// <summary>The badge is drawn highlighted.</summary>
        public bool Highlight { get; init; }
        /// <summary>A hint strip starts a new line before this hint.</summary>
        public bool LineBreakBefore { get; init; }

        public GHGamepadHint(GHGamepadButton button, string label, bool hold = false)
        {
            Button = button;
            Label = label;
            Hold = hold;
            HasButton2 = false;
            Button2 = button;
        }

        private GHGamepadHint(GHGamepadButton button, GHGamepadButton button2, string label)
        {
            Button = button;
            Label = label;
            Hold = false;
            HasButton2 = true;
            Button2 = button2;
        }

        private GHGamepadHint(GHGamepadHintSymbol symbol, string label)
        {
            Button = default;
            Label = label;
            Hold = false;
            HasButton2 = false;
            Button2 = default;
            Symbol = symbol;
        }

        /// <summary>Two buttons that share one label, drawn as two badges side by side.</summary>
        public static GHGamepadHint Pair(GHGamepadButton button, GHGamepadButton button2, string label)
        {
            return new GHGamepadHint(button, button2, label);
        }

        /// <summary>A control group (the D-pad, a stick) with its label, drawn as the group's badge.</summary>
        public static GHGamepadHint ForSymbol(GHGamepadHintSymbol symbol, string label)
        {
            return new GHGamepadHint(symbol, label);
        }
    }
}
