using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Maui;
using Avalonia.Controls.Maui.SkiaSharp.Views.Controls;
using Avalonia.Input;
using System;
using System.Collections.Concurrent;


namespace GnollHackM
{
    /// <summary>
    /// Tracks this view's open press-down gestures by their Pointer objects,
    /// so orphaned gestures can be cancelled per pointer.
    /// </summary>
    internal sealed class GHAvaloniaTouchTracker
    {
        private struct PressedTouch
        {
            public long Id;
            public SkiaSharp.Views.Maui.SKTouchDeviceType DeviceType;
            public SkiaSharp.SKPoint Location;
        }

        /// <summary>
        /// Keyed by pointer object, so each pointer holds at most one open press and a new press
        /// overwrites the old.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<IPointer, PressedTouch> _pressed =
            new();

        public void Track(IPointer pointer, SkiaSharp.Views.Maui.SKTouchEventArgs pressedArgs)
        {
            _pressed[pointer] = new PressedTouch
            {
                Id = pressedArgs.Id,
                DeviceType = pressedArgs.DeviceType,
                Location = pressedArgs.Location,
            };
        }

        public void Forget(IPointer pointer)
        {
            _pressed.Remove(pointer);
        }

        /// <summary>
        /// Completes whatever gesture this view still holds for the pointer by sending a
        /// Cancelled touch at the last known position of the press.
        /// </summary>
        public void Cancel(IPointer pointer, Func<SkiaSharp.Views.Maui.SKTouchEventArgs, bool> touchAction)
        {
            // Remove runs even without a handler, so the press is always forgotten.
            if (!_pressed.Remove(pointer, out PressedTouch press) || touchAction == null)
            {
                return;
            }

            // The Cancelled touch keeps the press's id, so the handler can match it to the gesture
            // it started.
            touchAction(new SkiaSharp.Views.Maui.SKTouchEventArgs(
                press.Id,
                SkiaSharp.Views.Maui.SKTouchAction.Cancelled,
                SkiaSharp.Views.Maui.SKMouseButton.Unknown,
                press.DeviceType,
                press.Location,
                false));
        }
    }
}
