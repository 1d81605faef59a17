using System.Collections.Generic;
using Avalonia.Controls;

namespace GnollHackM
{
    /// <summary>
    /// An Avalonia control that the game's canvases paint on. A paint request invalidates the
    /// control at once, except while DeferImmediatePaint is set (the gamepad poll, whose handlers
    /// may ask many times): then each control is invalidated once, by FlushDeferredPaints.
    /// </summary>
    internal class GHAvaloniaCanvasControl : Control
    {
        private static readonly List<GHAvaloniaCanvasControl> _deferred = new List<GHAvaloniaCanvasControl>();

        public static bool DeferImmediatePaint { get; set; }

        public void RequestPaint()
        {
            if (!DeferImmediatePaint)
            {
                InvalidateVisual();
                return;
            }
            if (!_deferred.Contains(this))
                _deferred.Add(this);
        }

        public static void FlushDeferredPaints()
        {
            if (_deferred.Count == 0)
                return;
            GHAvaloniaCanvasControl[] pending = _deferred.ToArray();
            _deferred.Clear();
            foreach (GHAvaloniaCanvasControl control in pending)
                control.InvalidateVisual();
        }
    }
}
