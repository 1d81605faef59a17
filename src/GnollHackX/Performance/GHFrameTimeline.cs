using System.Threading;

namespace GnollHackX.Performance
{
    /// <summary>
    /// Follows each frame of the game from its platform tick to the paint that shows it. The tick
    /// leaves its frame pending; the canvas claims the pending frame when it asks for the repaint,
    /// and that paint carries the frame as its ticket.
    /// </summary>
    public static class GHFrameTimeline
    {
        private static long _lastFrameId;
        private static long _pendingFrameId;
        private static long _paintingFrameId;
        private static long _lastPaintedFrameId;

        /// <summary>
        /// Starts the next frame at the platform tick and leaves it pending a paint; a frame that
        /// is still pending was never painted and is replaced. Returns the frame's id (from 1).
        /// </summary>
        public static long BeginFrame()
        {
            long frameId = Interlocked.Increment(ref _lastFrameId);
            Interlocked.Exchange(ref _pendingFrameId, frameId);
            return frameId;
        }

        /// <summary>Takes the pending frame for a repaint: its id, or 0 when no frame is pending.</summary>
        public static long ClaimPendingPaint()
        {
            return Interlocked.Exchange(ref _pendingFrameId, 0);
        }

        /// <summary>The frame that the running paint shows; 0 outside a paint or for a paint without a ticket.</summary>
        public static long PaintingFrameId => Volatile.Read(ref _paintingFrameId);

        /// <summary>The last frame whose paint has ended; 0 before the first.</summary>
        public static long LastPaintedFrameId => Volatile.Read(ref _lastPaintedFrameId);

        /// <summary>Marks the start of a paint for the frame; 0 for a repeat paint that shows no new frame.</summary>
        public static void BeginTicketedPaint(long frameId)
        {
            Volatile.Write(ref _paintingFrameId, frameId > 0 ? frameId : 0);
        }

        public static void EndTicketedPaint()
        {
            long frameId = Interlocked.Exchange(ref _paintingFrameId, 0);
            if (frameId > 0)
                Volatile.Write(ref _lastPaintedFrameId, frameId);
        }
    }
}
