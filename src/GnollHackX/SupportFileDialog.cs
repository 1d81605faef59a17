/*
 * Holds one row's display data and runs asynchronous prompts in turn. GHFileDialogQueue keeps the
 * task of the last prompt queued, and each Enqueue chains onto it, so prompts run in call order.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace GnollHackX
{
    public sealed class GHFileRow
    {
        public GHFileRowKind Kind;
        public string Name;
        public string Detail;
        public string Path;
        public GHFilePlace Place;
        public bool IsMarked = false;
    }

    public sealed class GHFileDialogQueue
    {
        Task _last = Task.CompletedTask;

        /// <summary>
        /// Shows prompts one after another; each starts only when the previous one has finished.
        /// </summary>
        public Task<T> Enqueue<T>(Func<Task<T>> show)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Task previous = _last;
            // _last is replaced before anything is awaited, so the next Enqueue waits on this
            // prompt even before it starts.
            _last = done.Task;
            return RunAfterAsync<T>(previous, show, done);
        }

        static async Task<T> RunAfterAsync<T>(Task previous, Func<Task<T>> show, TaskCompletionSource<bool> done)
        {
            try
            {
                await previous;
                return await show();
            }
            finally
            {
                // Set in finally, so a prompt that throws still releases the next one;
                // continuations run asynchronously, not inside this call.
                done.TrySetResult(true);
            }
        }
    }
}
