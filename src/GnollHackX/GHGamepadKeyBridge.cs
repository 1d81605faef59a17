using System;
using System.Collections.Generic;

namespace GnollHackX
{
    /// <summary>A keyboard key (by its physical key name) that stands for a gamepad button.</summary>
    public readonly struct GHGamepadKeyBinding
    {
        public readonly string KeyName;
        public readonly GHGamepadButton Button;

        public GHGamepadKeyBinding(string keyName, GHGamepadButton button)
        {
            KeyName = keyName;
            Button = button;
        }
    }

    public static class GHGamepadKeyMap
    {
        /// <summary>
        /// The keys a Steam Input layout binds to the back grips, which Steam's virtual gamepad
        /// cannot report: L4, L5, R4, R5 in this order. Keys no keyboard command uses.
        /// </summary>
        public static readonly GHGamepadKeyBinding[] Primary = new GHGamepadKeyBinding[]
        {
            new GHGamepadKeyBinding("F13", GHGamepadButton.L4),
            new GHGamepadKeyBinding("F14", GHGamepadButton.L5),
            new GHGamepadKeyBinding("F15", GHGamepadButton.R4),
            new GHGamepadKeyBinding("F16", GHGamepadButton.R5),
        };
    }

    /// <summary>What GHGamepadKeyBridge.OnKey did with a key.</summary>
    public enum GHGamepadKeyBridgeResult
    {
        NotOwned = 0,
        Pressed,
        Released,
        /// <summary>A key-down of a key already down (keyboard auto-repeat): no edge.</summary>
        Repeat,
        /// <summary>A key-up with no key-down seen: no edge.</summary>
        UnmatchedUp,
    }

    /// <summary>
    /// A backend whose controller is a set of keyboard keys acting as gamepad buttons. Its
    /// controller is auxiliary: its buttons join whichever gamepad is active. Key edges are queued
    /// by OnKey and handed to the sink by Pump.
    /// </summary>
    public sealed class GHGamepadKeyBridge : IGHGamepadBackend
    {
        /// <summary>Above the ids that the device backends hand out.</summary>
        public const int ControllerId = 100;

        private readonly int[] _keys;
        private readonly GHGamepadButton[] _buttons;
        private readonly bool[] _held;
        private readonly List<Edge> _queue = new List<Edge>();
        private IGHGamepadInputSink _sink;

        private struct Edge
        {
            public int Index;
            public bool Down;
            public long Timestamp;
        }

        /// <summary>keys[i] acts as buttons[i].</summary>
        public GHGamepadKeyBridge(int[] keys, GHGamepadButton[] buttons)
        {
            if (keys == null || buttons == null || keys.Length != buttons.Length)
                throw new ArgumentException("keys and buttons must pair up");
            _keys = (int[])keys.Clone();
            _buttons = (GHGamepadButton[])buttons.Clone();
            _held = new bool[keys.Length];
        }

        public string Name
        {
            get { return "keys"; }
        }

        public bool Owns(int key)
        {
            return Array.IndexOf(_keys, key) >= 0;
        }

        public GHGamepadKeyBridgeResult OnKey(int key, bool down, long timestamp)
        {
            int index = Array.IndexOf(_keys, key);
            if (index < 0)
                return GHGamepadKeyBridgeResult.NotOwned;
            if (down == _held[index])
                return down ? GHGamepadKeyBridgeResult.Repeat : GHGamepadKeyBridgeResult.UnmatchedUp;
            _held[index] = down;
            _queue.Add(new Edge { Index = index, Down = down, Timestamp = timestamp });
            return down ? GHGamepadKeyBridgeResult.Pressed : GHGamepadKeyBridgeResult.Released;
        }

        public bool Start(IGHGamepadInputSink sink, out string error)
        {
            error = null;
            if (sink == null)
            {
                error = "no sink";
                return false;
            }
            _sink = sink;
            var info = new GHGamepadControllerInfo();
            info.Id = ControllerId;
            info.Name = "keyboard keys";
            info.BackendName = Name;
            info.Details = _keys.Length + " keys";
            info.IsAuxiliary = true;
            GHGamepadCapabilities capabilities = new GHGamepadCapabilities();
            foreach (GHGamepadButton button in _buttons)
            {
                if (button >= GHGamepadButton.L4 && button <= GHGamepadButton.R5)
                    capabilities.HasGrips = true;
            }
            info.Capabilities = capabilities;
            sink.ControllerAdded(info);
            return true;
        }

        public void Stop()
        {
            IGHGamepadInputSink sink = _sink;
            _sink = null;
            Resync(0);
            sink?.ControllerRemoved(ControllerId);
        }

        public void Pump(long nowTicks)
        {
            if (_sink != null)
            {
                foreach (Edge edge in _queue)
                    _sink.Button(ControllerId, _buttons[edge.Index], edge.Down, edge.Timestamp);
            }
            _queue.Clear();
        }

        /// <summary>Forgets queued edges and held keys: releases missed meanwhile leave nothing stuck.</summary>
        public void Resync(long nowTicks)
        {
            _queue.Clear();
            Array.Clear(_held, 0, _held.Length);
        }
    }
}
