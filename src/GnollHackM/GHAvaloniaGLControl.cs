/*
 * Hosts a SkiaSharp GL view inside Avalonia by emitting a custom draw operation from Render and
 * painting it later on the render thread through Avalonia's own Skia canvas lease. Repaint and
 * present requests can arrive from any thread: they set flags and invalidate, and Render consumes
 * those flags. For each repaint, Render advances a sequence number and passes it, with any claimed
 * timeline frame id, into the operation. RenderFrame repaints into a retained GPU surface only
 * when that sequence has moved on; otherwise it redraws the retained snapshot, and without a
 * GRContext it paints into a temporary raster surface instead. Replaced surfaces go to
 * GHGLResourceGraveyard rather than being disposed, and static state tracks swap interval
 * reporting and which control samples present timing. The handler class creates this control and
 * remaps alignment and invalidation.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Maui.SkiaSharp.Views.Controls;
using Avalonia.Controls.Maui.SkiaSharp.Views.Handlers;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using GnollHackX.Performance;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using System;
using System.Diagnostics;
using System.Threading;

namespace GnollHackM
{
    /// <summary>
    /// A SKGLViewControl that draws through Avalonia's Skia GPU context instead of its own GL
    /// context.
    /// </summary>
    public sealed class GHAvaloniaGLControl : SKGLViewControl
    {
        /// <summary>
        /// Framebuffer format given to every GRBackendRenderTarget handed to the paint handler, in
        /// both the GPU and the raster path.
        /// </summary>
        private const uint GL_RGBA8 = 0x8058;

        /// <summary>
        /// Holds this view's open presses keyed by pointer, so a press that never gets its release
        /// can be finished with a Cancelled touch.
        /// </summary>
        private readonly GHAvaloniaTouchTracker _touchTracker = new();

        public GHAvaloniaGLControl()
        {
        }

        /// <summary>
        /// The retained GPU surface. A draw takes it out with Interlocked.Exchange and
        /// KeepResources puts it back, so a concurrent ReleaseResources cannot bury it mid-draw.
        /// Null means the next GPU draw creates a new one.
        /// </summary>
        private SurfaceResources _resources;
        /// <summary>
        /// Kept so that detaching unsubscribes from the same TopLevel that attaching subscribed to.
        /// </summary>
        private TopLevel _topLevel;
        /// <summary>
        /// Advanced by Render for every draw that is not present-only. RenderFrame repaints only
        /// when this differs from the surface's PaintedSequence.
        /// </summary>
        private long _renderRequestSequence = 0;
        /// <summary>
        /// Set to 1 by RequestRender on any thread and swapped back to 0 by Render.
        /// </summary>
        private int _renderRequested = 0;
        /// <summary>
        /// Set to 1 by RequestPresent and swapped back to 0 by Render. It counts only if no repaint
        /// is pending at the same time.
        /// </summary>
        private int _presentRequested = 0;
        /// <summary>
        /// Timeline frame id claimed by RequestRender(true), where 0 means none. Render moves it
        /// into _lastOperationFrameId on the next repaint.
        /// </summary>
        private long _claimedFrameId;
        /// <summary>
        /// 1 between attach and detach. It is read with Volatile because KeepResources runs on the
        /// render thread.
        /// </summary>
        private int _isAttached = 0;
        /// <summary>
        /// Guards the posted invalidation, so at most one InvalidateFromPost is queued at a time.
        /// </summary>
        private int _invalidatePosted = 0;
        private const long ResourceCacheReportIntervalSeconds = 10;

        /// <summary>
        /// Static, shared by all controls: 0 until a swap interval state has first been recorded.
        /// </summary>
        private static int _swapIntervalReported = 0;
        /// <summary>
        /// Stopwatch timestamp of the last cache report, where 0 means none yet, so the first call
        /// always reports.
        /// </summary>
        private static long _lastResourceCacheReportTicks = 0;

        /// <summary>
        /// Asks for a repaint even when nothing else triggers one.
        /// </summary>
        public void RequestRender()
        {
            // Plain repaint with no timeline frame claimed.
            RequestRender(false);
        }

        /// <summary>
        /// Asks for a repaint, optionally claiming the pending timeline frame for it. The claimed
        /// frame is attached to the next paint that starts a new sequence.
        /// </summary>
        public void RequestRender(bool claimTimelineFrame)
        {
            // The flag is set before invalidating, so the Render that the invalidation triggers
            // sees the request.
            Interlocked.Exchange(ref _renderRequested, 1);
            if (claimTimelineFrame && !ForceSoftwareRendering)
            {
                // Once true, it stays true for this control, and later paints are wrapped in
                // ticketed timeline calls. In software rendering no frame is claimed and the flag
                // is left unchanged.
                _carriesFrameTimeline = true;
                long frameId = GHFrameTimeline.ClaimPendingPaint();
                // A non-positive result leaves any earlier unconsumed claim in place; a positive
                // one replaces it.
                if (frameId > 0)
                {
                    Interlocked.Exchange(ref _claimedFrameId, frameId);
                }
            }

            InvalidateNowOrPosted();
        }

        /// <summary>
        /// Asks for a present of the retained GPU surface without repainting it.
        /// Returns false when that is not possible; the caller should then use RequestRender.
        /// </summary>
        public bool RequestPresent()
        {
            // Off the UI thread it refuses, so the caller falls back to RequestRender, which can
            // post.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                return false;
            }

            bool attached = Volatile.Read(ref _isAttached) != 0;
            if (!attached || !IsEffectivelyVisible)
            {
                return false;
            }

            // Only a GPU draw leaves a retained surface to present. After a raster draw, with
            // software rendering or with a render loop, a present-only draw is not offered.
            if (ForceSoftwareRendering || HasRenderLoop || Volatile.Read(ref _lastDrawUsedGpu) == 0)
            {
                return false;
            }

            Interlocked.Exchange(ref _presentRequested, 1);
            InvalidateNowOrPosted();
            return true;
        }

        /// <summary>
        /// On the UI thread it invalidates directly. On other threads, or if InvalidateVisual
        /// throws InvalidOperationException, it posts the invalidation instead.
        /// </summary>
        private void InvalidateNowOrPosted()
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                try
                {
                    InvalidateVisual();
                    return;
                }
                catch (InvalidOperationException)
                {
                    // Falls back to a posted invalidation.
                }
            }

            // Only one posted invalidation is pending at a time.
            if (Interlocked.CompareExchange(ref _invalidatePosted, 1, 0) == 0)
            {
                Dispatcher.UIThread.Post(InvalidateFromPost, DispatcherPriority.Normal);
            }
        }

        private void InvalidateFromPost()
        {
            // Cleared before invalidating, so a request arriving after this point can post again
            // instead of being dropped.
            Interlocked.Exchange(ref _invalidatePosted, 0);
            InvalidateVisual();
        }

        /// <summary>
        /// Reports a zero desired size, so the control's size comes entirely from the layout that
        /// arranges it.
        /// </summary>
        protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size availableSize)
        {
            return default;
        }

        public override void Render(DrawingContext context)
        {
            // Software rendering keeps SKGLViewControl's own drawing.
            if (ForceSoftwareRendering)
            {
                // The software path still counts as a submitted frame for the frame loop.
                GHAvaloniaFrameLoop.NoteFrameSubmitted();
                base.Render(context);
                return;
            }

            if (PaintSurfaceAction == null)
            {
                return;
            }

            // Empty bounds return before the flags are swapped, so pending repaint and present
            // requests survive until a sized render.
            Rect bounds = Bounds;
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            // Falls back to a scaling of 1.0 when the control has no TopLevel.
            double scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
            bool repaintRequested = Interlocked.Exchange(ref _renderRequested, 0) != 0;
            // Example: with both flags set, presentOnly is false and both flags are cleared. With
            // neither flag set, as after a scaling change, presentOnly is also false, so any
            // Render that was not asked only to present repaints.
            bool presentOnly = Interlocked.Exchange(ref _presentRequested, 0) != 0 && !repaintRequested;
            if (!presentOnly)
            {
                // A new sequence never equals PaintedSequence, which forces a repaint. A
                // present-only draw keeps the old sequence and frame id, so RenderFrame only draws
                // the snapshot.
                _renderRequestSequence++;
                // Takes and clears the claimed id, giving 0 when nothing was claimed.
                _lastOperationFrameId = Interlocked.Exchange(ref _claimedFrameId, 0);
            }

            GHAvaloniaFrameLoop.NoteFrameSubmitted();
            // The operation captures these values now because it runs later on the render thread.
            context.Custom(new GLDrawOperation(this, new Rect(bounds.Size), IgnorePixelScaling, scaling, _renderRequestSequence, _lastOperationFrameId, _carriesFrameTimeline));
        }

        /// <summary>
        /// Set only by RequestRender(true); nothing in this class resets it.
        /// </summary>
        private volatile bool _carriesFrameTimeline;
        /// <summary>
        /// Sequence for which a frame ticket was last handed out. It starts at -1, so the first
        /// paint counts as new.
        /// </summary>
        private long _ticketedSequence = -1;
        /// <summary>
        /// Frame id of the latest repaint, reused unchanged by present-only operations.
        /// </summary>
        private long _lastOperationFrameId;
        /// <summary>
        /// Written on the render thread and read by RequestPresent on the UI thread.
        /// </summary>
        private int _lastDrawUsedGpu = 0;   // Whether the last draw had a GPU context
        /// <summary>
        /// Together with _reportedContextAction below, lets ReportContext fire again when either
        /// the GRContext or the callback changes.
        /// </summary>
        private GRContext _reportedContext;
        private Action<GRContext> _reportedContextAction;

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            Interlocked.Exchange(ref _isAttached, 1);
            base.OnAttachedToVisualTree(e);
            _topLevel = TopLevel.GetTopLevel(this);
            if (_topLevel != null)
            {
                // A new render scaling changes the pixel size, so it forces a repaint.
                _topLevel.ScalingChanged += TopLevel_ScalingChanged;
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            if (_topLevel != null)
            {
                _topLevel.ScalingChanged -= TopLevel_ScalingChanged;
                _topLevel = null;
            }
            // A detached control releases its GPU surfaces and stops sampling present timing.
            Interlocked.Exchange(ref _isAttached, 0);
            // The surface is released after _isAttached is cleared, so a draw that finishes
            // afterwards buries its surface in KeepResources rather than keeping it.
            ReleaseResources();
            // Clears the sampler only if it is this control, leaving another control's sampling
            // alone.
            Interlocked.CompareExchange(ref _presentSampler, null, this);
        }

        private void TopLevel_ScalingChanged(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            // The handler is captured once, so the wrapper and the restore both refer to the same
            // original.
            Func<SKTouchEventArgs, bool> touchAction = TouchAction;
            if (!EnableTouchEvents || touchAction == null)
            {
                base.OnPointerPressed(e);
                return;
            }

            // Cancel whatever gesture this view still holds for this pointer before the new press.
            IPointer pointer = e.Pointer;
            // Finishes any press this pointer still holds, for example one whose release never
            // arrived, before the new press starts.
            _touchTracker.Cancel(pointer, touchAction);
            // Temporary wrapper that records Pressed events raised by the base handler against
            // this pointer, then forwards every event and returns the original handler's result.
            Func<SKTouchEventArgs, bool> trackingAction = args =>
            {
                // Only presses are tracked.
                if (args.ActionType == SKTouchAction.Pressed)
                {
                    _touchTracker.Track(pointer, args);
                }

                return touchAction(args);
            };

            TouchAction = trackingAction;
            try
            {
                base.OnPointerPressed(e);
            }
            finally
            {
                // Restore the handler unless the press replaced it.
                if (TouchAction == trackingAction)
                {
                    // If something assigned a different TouchAction during the press, that handler
                    // is left in place.
                    TouchAction = touchAction;
                }
            }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // Forgotten after the base handler runs, so a normal release sends no extra Cancelled
            // event.
            _touchTracker.Forget(e.Pointer);
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            // With touch events disabled, null is passed, so the record is dropped without raising
            // an event.
            _touchTracker.Cancel(e.Pointer, EnableTouchEvents ? TouchAction : null);
        }

        /// <summary>
        /// GLX drawable on which the swap interval was last applied. It is static, so all controls
        /// share it.
        /// </summary>
        private static nint _swapIntervalDrawable = IntPtr.Zero;

        private void ReleaseResources()
        {
            // Taking the surface out atomically ensures only one caller buries it.
            SurfaceResources resources = Interlocked.Exchange(ref _resources, null);
            if (resources != null)
            {
                resources.Bury();
            }
        }

        private void KeepResources(SurfaceResources resources)
        {
            SurfaceResources existing = Interlocked.Exchange(ref _resources, resources);
            // The reference check stops the surface that is being kept from also being buried.
            if (existing != null && !ReferenceEquals(existing, resources))
            {
                existing.Bury();
            }

            // Detached between the paint callback and here would leak the surface;
            // a window that is attached again recreates its surface on the next draw.
            if (Volatile.Read(ref _isAttached) == 0)
            {
                ReleaseResources();
            }
        }

        private void RenderFrame(ImmediateDrawingContext context, Rect bounds, bool ignorePixelScaling, double scaling, long sequence, long frameId, bool carriesFrameTimeline)
        {
            // Without the Skia lease feature, nothing is drawn.
            if (context.TryGetFeature(typeof(ISkiaSharpApiLeaseFeature)) is not ISkiaSharpApiLeaseFeature skApiLeaseFeature)
            {
                return;
            }

            using (ISkiaSharpApiLease lease = skApiLeaseFeature.Lease())
            {
                SKCanvas canvas = lease?.SkCanvas;
                if (canvas == null)
                {
                    return;
                }

                GRContext gpuContext = lease.GrContext;
                // Recorded before the size checks, so RequestPresent reflects the latest draw even
                // when that draw painted nothing.
                Volatile.Write(ref _lastDrawUsedGpu, gpuContext != null ? 1 : 0);
                // Example: 800x600 bounds at scaling 1.5 give 1200x900 pixels; the casts truncate
                // toward zero.
                int pixelWidth = (int)(bounds.Width * scaling);
                int pixelHeight = (int)(bounds.Height * scaling);

                if (gpuContext == null)
                {
                    // Raster render path: Avalonia draws this frame without a GRContext.
                    ReportSwapIntervalOnce(GHSwapIntervalState.NotGlx, "no GPU context");
                    if (pixelWidth > 0 && pixelHeight > 0)
                    {
                        RenderRaster(canvas, bounds, ignorePixelScaling, scaling, pixelWidth, pixelHeight, sequence, frameId, carriesFrameTimeline);
                    }
                    return;
                }

                // Runs first on each GPU draw, so surfaces buried by earlier resizes or detaches
                // are disposed before a new one may be allocated.
                GHGLResourceGraveyard.Drain(gpuContext);
                ReportContext(gpuContext);
                // Applied before the size check, so the swap interval is still updated when the
                // control has no pixels.
                UpdateSwapInterval();
                if (pixelWidth <= 0 || pixelHeight <= 0)
                {
                    return;
                }

                long cpuStart = Stopwatch.GetTimestamp();
                double gpuMs = -1;

                SurfaceResources resources = Interlocked.Exchange(ref _resources, null);
                try
                {
                    // A different GRContext or pixel size forces a new surface. Example: 1200x900
                    // resized to 1200x901 buries the old surface and creates another.
                    if (resources != null && !resources.Matches(gpuContext, pixelWidth, pixelHeight))
                    {
                        resources.Bury();
                        resources = null;
                    }
                    if (resources == null)
                    {
                        resources = SurfaceResources.Create(gpuContext, pixelWidth, pixelHeight);
                        if (resources == null)
                        {
                            // If creation fails, the draw is skipped; the finally does nothing,
                            // and no timing is recorded.
                            return;
                        }
                    }

                    // Repaint only when the sequence moved on; a present-only draw reuses the
                    // retained image.
                    if (resources.PaintedSequence != sequence)
                    {
                        long gpuStart = Stopwatch.GetTimestamp();
                        // PaintedSequence advances only when the paint actually ran; PaintGpu
                        // returns false with no handler, so a later draw of the same sequence
                        // retries.
                        if (PaintGpu(resources, bounds, ignorePixelScaling, scaling, sequence, frameId, carriesFrameTimeline))
                        {
                            resources.PaintedSequence = sequence;
                        }
                        // Elapsed milliseconds of the paint call; it stays -1 for present-only
                        // draws.
                        gpuMs = (Stopwatch.GetTimestamp() - gpuStart) * 1000.0 / Stopwatch.Frequency;
                    }

                    // The retained image is drawn onto Avalonia's canvas on every draw, whether or
                    // not it was repainted.
                    using (SKImage image = resources.Surface.Snapshot())
                    {
                        DrawSnapshot(canvas, image, scaling);
                    }
                }
                finally
                {
                    if (resources != null)
                    {
                        KeepResources(resources);
                    }
                }

                // Reached only after a snapshot was drawn; the early returns above skip timing,
                // sampling and cache reporting.
                GHAvaloniaFrameLoop.RecordGlDraw(cpuStart, gpuMs);
                // The width is widened to long before multiplying, so large areas do not overflow
                // int.
                SamplePresentTiming(pixelWidth * (long)pixelHeight);
                ReportResourceCache(gpuContext);
            }
        }

        private void InvokePaint(Action<SKPaintGLSurfaceEventArgs> paintAction, SKPaintGLSurfaceEventArgs args, long sequence, long frameId, bool carriesFrameTimeline)
        {
            // Example: sequence 5 with frame 42 passes 42 and records 5; a repaint retry with
            // sequence 5 passes 0. The sequence is recorded even when the timeline is off.
            long frame = sequence != _ticketedSequence ? frameId : 0;
            _ticketedSequence = sequence;
            if (!carriesFrameTimeline)
            {
                paintAction(args);
                return;
            }

            // Only the first paint of a sequence carries its frame ticket.
            GHFrameTimeline.BeginTicketedPaint(frame);
            try
            {
                paintAction(args);
            }
            finally
            {
                GHFrameTimeline.EndTicketedPaint();
            }
        }

        private bool PaintGpu(SurfaceResources resources, Rect bounds, bool ignorePixelScaling, double scaling, long sequence, long frameId, bool carriesFrameTimeline)
        {
            Action<SKPaintGLSurfaceEventArgs> paintAction = PaintSurfaceAction;
            if (paintAction == null)
            {
                return false;
            }

            SKSurface surface = resources.Surface;
            SKCanvas canvas = surface.Canvas;
            // Saving and restoring the count keeps the scale, and anything the handler leaves on
            // the retained surface's canvas, out of the next repaint.
            int saveCount = canvas.Save();
            try
            {
                // Every repaint starts from a fully transparent surface.
                canvas.Clear(SKColors.Transparent);

                SKImageInfo newInfo = resources.Info;
                SKImageInfo paintInfo = newInfo;
                // The handler then works in device-independent units on a pre-scaled canvas.
                // Example: a 1200x900 surface at scaling 1.5 gives paintInfo 800x600 and a canvas
                // scale of 1.5, while newInfo stays 1200x900.
                if (ignorePixelScaling)
                {
                    paintInfo = new SKImageInfo((int)bounds.Width, (int)bounds.Height, newInfo.ColorType, SKAlphaType.Premul);
                    canvas.Scale((float)scaling);
                }

                // The same retained render target and bottom-left origin are handed to every
                // repaint of this surface.
                InvokePaint(paintAction, new SKPaintGLSurfaceEventArgs(surface, resources.RenderTarget, GRSurfaceOrigin.BottomLeft, paintInfo, newInfo), sequence, frameId, carriesFrameTimeline);
            }
            finally
            {
                canvas.RestoreToCount(saveCount);
            }
            return true;
        }

        private void RenderRaster(SKCanvas canvas, Rect bounds, bool ignorePixelScaling, double scaling, int pixelWidth, int pixelHeight, long sequence, long frameId, bool carriesFrameTimeline)
        {
            Action<SKPaintGLSurfaceEventArgs> paintAction = PaintSurfaceAction;
            if (paintAction == null)
            {
                return;
            }

            // Builds a new raster surface on every draw and disposes it afterwards, so this path
            // retains nothing for a present-only draw.
            SKImageInfo surfaceInfo = new(pixelWidth, pixelHeight, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
            using (SKSurface surface = SKSurface.Create(surfaceInfo))
            {
                if (surface == null)
                {
                    return;
                }

                SKImageInfo info = surfaceInfo;
                if (ignorePixelScaling)
                {
                    info = new SKImageInfo((int)bounds.Width, (int)bounds.Height, surfaceInfo.ColorType, SKAlphaType.Premul);
                    surface.Canvas.Scale((float)scaling);
                }

                // This render target only carries size and format for the event args, and it is
                // disposed as soon as the paint returns.
                using (GRBackendRenderTarget renderTarget = new(pixelWidth, pixelHeight, 0, 8, new GRGlFramebufferInfo(0, GL_RGBA8)))
                {
                    InvokePaint(paintAction, new SKPaintGLSurfaceEventArgs(surface, renderTarget, GRSurfaceOrigin.BottomLeft, info, surfaceInfo), sequence, frameId, carriesFrameTimeline);
                }

                using (SKImage image = surface.Snapshot())
                {
                    DrawSnapshot(canvas, image, scaling);
                }
            }
        }

        private static void DrawSnapshot(SKCanvas canvas, SKImage snapshot, double scaling)
        {
            if (snapshot == null)
            {
                return;
            }

            // Save and restore keep the inverse scale from affecting later drawing on Avalonia's
            // canvas.
            canvas.Save();
            // Undo the render scaling so the pixel-sized snapshot maps onto device pixels.
            canvas.Scale(1f / (float)scaling);
            // Example: a 1200x900 snapshot at scaling 1.5 is drawn at scale 1/1.5, so it covers
            // 800x600 canvas units from the origin.
            canvas.DrawImage(snapshot, 0, 0, SKSamplingOptions.Default, null);
            canvas.Restore();
        }

        private static void ReportResourceCache(GRContext grContext)
        {
            // Only for debug logging.
            if (!GnollHackX.GHApp.DebugLogMessages)
            {
                return;
            }

            long ticks = Stopwatch.GetTimestamp();
            // Reports at most once per interval: a call made sooner than
            // ResourceCacheReportIntervalSeconds times Stopwatch.Frequency ticks after the last
            // report returns.
            if (_lastResourceCacheReportTicks != 0 && ticks - _lastResourceCacheReportTicks < ResourceCacheReportIntervalSeconds * Stopwatch.Frequency)
            {
                return;
            }
            _lastResourceCacheReportTicks = ticks;

            try
            {
                grContext.GetResourceCacheUsage(out int resourceCount, out long cachedBytes);
                long cacheLimit = grContext.GetResourceCacheLimit();
                // Byte counts are converted to whole megabytes by integer division, which
                // truncates.
                GnollHackX.GHApp.MaybeWriteGHLog($"Avalonia GL: Skia GPU cache {resourceCount} resources, {cachedBytes / (1024 * 1024)} MB of {cacheLimit / (1024 * 1024)} MB", false);
            }
            catch (Exception e)
            {
                GnollHackX.GHApp.MaybeWriteGHLog($"Avalonia GL: reading the Skia GPU cache failed: {e.Message}", false);
            }
        }

        private void ReportContext(GRContext grContext)
        {
            Action<GRContext> contextChanged = GRContextChangedAction;
            // Only a change of context or of callback triggers a report. A newly assigned callback
            // therefore also receives the current context.
            if (ReferenceEquals(_reportedContext, grContext)
                && ReferenceEquals(_reportedContextAction, contextChanged))
            {
                return;
            }

            _reportedContext = grContext;
            _reportedContextAction = contextChanged;
            string message = "Avalonia GL: GPU context backend " + grContext.Backend;
            GnollHackX.GHApp.MaybeWriteGHLog(message, false);
            Console.Error.WriteLine("GnollHack: " + message);

            if (contextChanged != null)
            {
                contextChanged(grContext);
            }
        }

        private static void ReportSwapIntervalOnce(GHSwapIntervalState state, string detail)
        {
            // The first caller wins; UpdateSwapInterval also sets this flag, so a NotGlx report
            // cannot follow an applied state.
            if (Interlocked.CompareExchange(ref _swapIntervalReported, 1, 0) != 0)
            {
                return;
            }

            GHAvaloniaFrameLoop.SwapIntervalState = state;
            GnollHackX.GHApp.MaybeWriteGHLog("Avalonia GL: SwapIntervalState " + state + " (" + detail + ")", false);
        }

        private static void UpdateSwapInterval()
        {
            // Without a current GLX context, NotGlx is reported once and nothing is applied.
            if (!GHGlx.TryGetCurrent(out _, out nint currentDrawable))
            {
                ReportSwapIntervalOnce(GHSwapIntervalState.NotGlx, "no current GLX context");
                return;
            }

            // The swap interval is applied again only when the current drawable changes.
            if (currentDrawable == _swapIntervalDrawable)
            {
                return;
            }

            _swapIntervalDrawable = currentDrawable;
            // Whatever state ApplySwapInterval returns is stored, including a state other than
            // Applied.
            GHSwapIntervalState state = GHGlx.ApplySwapInterval(out _, out string detail);
            GHAvaloniaFrameLoop.SwapIntervalState = state;
            Interlocked.Exchange(ref _swapIntervalReported, 1);
            GnollHackX.GHApp.MaybeWriteGHLog("Avalonia GL: SwapIntervalState " + state + " for drawable 0x" + currentDrawable.ToInt64().ToString("X") + " (" + detail + ")", false);
        }

        /// <summary>
        /// Static sampling state shared by all controls: the sampling control, its last pixel area
        /// and its frame counter.
        /// </summary>
        private static GHAvaloniaGLControl _presentSampler = null;
        private static long _presentSamplerArea = 0;
        private static int _presentSamplerFrames = 0;

        /// <summary>
        /// Records GLX sync values every 120 frames while the swap interval is applied,
        /// sampled by the largest attached viewport.
        /// </summary>
        private void SamplePresentTiming(long pixelArea)
        {
            // Sampling happens only while the swap interval state is Applied.
            if (GHAvaloniaFrameLoop.SwapIntervalState != GHSwapIntervalState.Applied)
            {
                return;
            }

            // A larger viewport takes the sampling over.
            GHAvaloniaGLControl current = Volatile.Read(ref _presentSampler);
            if (!ReferenceEquals(current, this))
            {
                // Example: if the current sampler covers 1200x900 (1,080,000 pixels), an 800x600
                // control returns here, while a 1920x1080 control takes over and restarts the
                // frame count.
                if (current != null && pixelArea <= _presentSamplerArea)
                {
                    return;
                }
                Interlocked.Exchange(ref _presentSampler, this);
                _presentSamplerFrames = 0;
            }
            // Refreshed on each sampled draw, so the stored area follows the sampler's current
            // size.
            _presentSamplerArea = pixelArea;

            if (++_presentSamplerFrames < GHAvaloniaFrameLoop.PresentSampleFrameInterval)
            {
                return;
            }
            _presentSamplerFrames = 0;

            // The counter is already reset, so a failed read skips this sample and waits a full
            // interval.
            if (GHGlx.TryGetSyncValues(out long ust, out long msc, out long sbc))
            {
                GHAvaloniaFrameLoop.RecordPresentSample(ust, msc, sbc);
            }
        }

        /// <summary>
        /// The retained GPU surface the paint renders into, with the render target handed to
        /// the paint handler.
        /// </summary>
        private sealed class SurfaceResources
        {
            public SKSurface Surface;
            public GRBackendRenderTarget RenderTarget;
            /// <summary>
            /// Compared by Matches and given to the graveyard as the owner of both resources.
            /// </summary>
            public GRContext Context;
            public SKImageInfo Info;

            // The paint sequence this surface last painted; -1 before the first paint.
            public long PaintedSequence = -1;

            public static SurfaceResources Create(GRContext context, int width, int height)
            {
                SKImageInfo imageInfo = new(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
                // The surface is created unbudgeted, so it is not counted against the context's
                // resource cache budget.
                SKSurface surface = SKSurface.Create(context, false, imageInfo);
                if (surface == null)
                {
                    // When the surface fails, no render target is created and the caller skips the
                    // draw.
                    return null;
                }
                return new SurfaceResources
                {
                    Surface = surface,
                    RenderTarget = new GRBackendRenderTarget(width, height, 0, 8, new GRGlFramebufferInfo(0, GL_RGBA8)),
                    Context = context,
                    Info = imageInfo,
                };
            }

            public bool Matches(GRContext context, int width, int height)
            {
                // Only the context identity and the pixel size decide reuse.
                return ReferenceEquals(Context, context) && Info.Width == width && Info.Height == height;
            }

            public void Bury()
            {
                // Not disposed here: the compositor may still use this surface. The graveyard
                // disposes it on the next draw with a GPU context.
                GHGLResourceGraveyard.Bury(Surface, Context);
                GHGLResourceGraveyard.Bury(RenderTarget, Context);
                // Nulling the fields makes a second Bury enqueue nothing, because the graveyard
                // ignores null resources.
                Surface = null;
                RenderTarget = null;
            }
        }

        /// <summary>
        /// Custom draw operation that carries the values captured in Render to RenderFrame on the
        /// render thread.
        /// </summary>
        private sealed class GLDrawOperation : ICustomDrawOperation, IEquatable<ICustomDrawOperation>
        {
            private readonly GHAvaloniaGLControl _owner;
            private readonly bool _ignorePixelScaling;
            private readonly double _scaling;
            private readonly long _sequence;
            private readonly long _frameId;
            private readonly bool _carriesFrameTimeline;

            public GLDrawOperation(GHAvaloniaGLControl owner, Rect bounds, bool ignorePixelScaling, double scaling, long sequence, long frameId, bool carriesFrameTimeline)
            {
                _owner = owner;
                Bounds = bounds;
                _ignorePixelScaling = ignorePixelScaling;
                _scaling = scaling;
                _sequence = sequence;
                _frameId = frameId;
                _carriesFrameTimeline = carriesFrameTimeline;
            }

            public Rect Bounds
            {
                get;
            }

            /// <summary>
            /// Owns nothing: the surfaces belong to the control and are released through the
            /// graveyard.
            /// </summary>
            public void Dispose()
            {
            }

            public bool Equals(ICustomDrawOperation other)
            {
                // Reference equality makes every operation distinct from any other, even one with
                // identical values.
                return ReferenceEquals(this, other);
            }

            public bool HitTest(Point p)
            {
                return Bounds.Contains(p);
            }

            public void Render(ImmediateDrawingContext context)
            {
                _owner.RenderFrame(context, Bounds, _ignorePixelScaling, _scaling, _sequence, _frameId, _carriesFrameTimeline);
            }
        }
    }

    /// <summary>
    /// The SKGLView handler that creates a GHAvaloniaGLControl and ignores layout alignment changes.
    /// </summary>
    public sealed class GHAvaloniaGLViewHandler : SKGLViewHandler
    {
        /// <summary>
        /// Uses the mappers below in place of the base handler's own.
        /// </summary>
        public GHAvaloniaGLViewHandler() : base(GHMapper, GHCommandMapper)
        {
        }

        protected override SKGLViewControl CreatePlatformView()
        {
            // Copies the handler's static ForceSoftwareRendering setting into each control when it
            // is created.
            return new GHAvaloniaGLControl
            {
                ForceSoftwareRendering = Avalonia.Controls.Maui.SkiaSharp.Views.Handlers.SKGLViewHandler.ForceSoftwareRendering,
            };
        }

        /// <summary>
        /// Mapped to a no-op, so horizontal and vertical alignment changes have no effect on the
        /// control.
        /// </summary>
        public new static void MapLayoutAlignment(SKGLViewHandler handler, SkiaSharp.Views.Maui.ISKGLView view)
        {
        }

        public new static void MapInvalidateSurface(SKGLViewHandler handler, SkiaSharp.Views.Maui.ISKGLView view, object args)
        {
            // Repaint through this control unless it runs its own render loop.
            if (handler.PlatformView is GHAvaloniaGLControl control && !control.HasRenderLoop)
            {
                // Requests a plain repaint with no timeline frame claimed.
                control.RequestRender();
            }
        }

        /// <summary>
        /// A copy of the base mapper with both alignment keys routed to the no-op above.
        /// </summary>
        public static Microsoft.Maui.PropertyMapper<SkiaSharp.Views.Maui.ISKGLView, SKGLViewHandler> GHMapper = new(Avalonia.Controls.Maui.SkiaSharp.Views.Handlers.SKGLViewHandler.Mapper)
        {
            ["HorizontalLayoutAlignment"] = MapLayoutAlignment,
            ["VerticalLayoutAlignment"] = MapLayoutAlignment,
        };

        /// <summary>
        /// A copy of the base command mapper with InvalidateSurface routed through RequestRender.
        /// </summary>
        public static Microsoft.Maui.CommandMapper<SkiaSharp.Views.Maui.ISKGLView, SKGLViewHandler> GHCommandMapper = new(Avalonia.Controls.Maui.SkiaSharp.Views.Handlers.SKGLViewHandler.CommandMapper)
        {
            ["InvalidateSurface"] = MapInvalidateSurface,
        };
    }
}
