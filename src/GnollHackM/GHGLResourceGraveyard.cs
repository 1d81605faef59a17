using GnollHackX;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace GnollHackM
{
    /// <summary>
    /// Defers the disposal of GPU surfaces and render targets until the next draw with a
    /// GPU context, so that they are not freed while still in use.
    /// </summary>
    public static class GHGLResourceGraveyard
    {
        public static bool IsEmpty => _entries.IsEmpty;

        private struct Entry
        {
            public IDisposable Resource;
            public GRContext Owner;
        }

        private static readonly ConcurrentQueue<Entry> _entries = new();
        private static int _foreignContextLogged = 0;

        public static void Bury(IDisposable resource, GRContext owner)
        {
            if (resource == null)
            {
                return;
            }

            _entries.Enqueue(new Entry { Resource = resource, Owner = owner });
        }

        /// <summary>
        /// Disposes every buried resource.
        /// </summary>
        public static void Drain(GRContext current)
        {
            // Waits for a GPU context; without one the resources stay queued.
            if (current == null || _entries.IsEmpty)
            {
                return;
            }

            // Resources of another GRContext are disposed as well; they are only counted
            // for the log.
            int abandoned = 0;
            while (_entries.TryDequeue(out Entry entry))
            {
                // A null owner is never counted as foreign.
                if (entry.Owner != null && !ReferenceEquals(entry.Owner, current))
                {
                    abandoned++;
                }

                try
                {
                    entry.Resource.Dispose();
                }
                catch (Exception)
                {
                    // A resource lost with its context cannot be freed again.
                }
            }

            if (abandoned > 0 && Interlocked.Exchange(ref _foreignContextLogged, 1) == 0)
            {
                GHApp.MaybeWriteGHLog($"GHGLResourceGraveyard: disposed {abandoned} GPU resource(s) of a previous GRContext");
            }
        }
    }

    /// <summary>
    /// A reference-counted SKImage holder; the image is disposed when the last reference
    /// is released.
    /// </summary>
    public sealed class GHRefCountedImage
    {
        private SKImage _image;
        private int _refCount;

        public GHRefCountedImage(SKImage image)
        {
            _image = image;
            _refCount = 1;
        }

        public SKImage Image => Volatile.Read(ref _image);

        /// <summary>
        /// Compare-and-swap stops a reference being taken once the count has reached zero, so an
        /// image already being disposed is never handed out.
        /// </summary>
        public bool AddRef()
        {
            int count;
            do
            {
                count = Volatile.Read(ref _refCount);
                if (count <= 0)
                {
                    return false;
                }
            }
            while (Interlocked.CompareExchange(ref _refCount, count + 1, count) != count);

            return true;
        }

        public void Release()
        {
            // Only the release that reaches exactly zero disposes; Exchange makes sure the image
            // is disposed once.
            if (Interlocked.Decrement(ref _refCount) == 0)
            {
                SKImage image = Interlocked.Exchange(ref _image, null);
                image?.Dispose();
            }
        }
    }
}
