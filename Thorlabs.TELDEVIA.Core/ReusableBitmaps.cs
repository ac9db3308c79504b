/*
 * Pools bitmaps of one size and pixel format in a concurrent stack, so callers can reuse them
 * instead of allocating a new one for each image. GetBitmap takes the top bitmap when it matches
 * the request and otherwise allocates a new one. ReleaseBitmap returns a bitmap to the pool, or
 * disposes it once the pool is full. A change of size or format on either path empties the pool,
 * so all pooled bitmaps share one shape.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;

namespace Thorlabs.TELDEVIA.Core
{
    /// <summary>
    /// Provides a mechanism for reusing bitmaps instead of allocating a new bitmap each time an image is needed.
    /// </summary>
    /// <seealso cref="Thorlabs.TELDEVIA.Core.DisposableBase" />
    public class ReusableBitmaps : DisposableBase
    {
        #region Construction and Destruction

        public ReusableBitmaps(int maximumNumberOfBitmapsToKeep, string friendlyNameForDiagnostics)
        {
            MaximumNumberOfBitmapsToKeep = maximumNumberOfBitmapsToKeep;
            FriendlyName = friendlyNameForDiagnostics;
        }

        /// <summary>
        /// Only pooled bitmaps are disposed; ones handed out and not yet released are not tracked
        /// here.
        /// </summary>
        public override void Dispose()
        {
            Clear();
            base.Dispose();
        }

        #endregion //Construction and Destruction

        #region Public Properties

        public string FriendlyName { get; }

        public int MaximumNumberOfBitmapsToKeep { get; }

        #endregion

        #region Public Methods

        public void ReleaseBitmap(Bitmap bitmap)
        {
            // A released bitmap whose shape differs from the top of the pool flushes the pool,
            // which then holds only the new shape.
            if (concurrentStack.TryPeek(out var bitmapInStackTopOrNull))
            {
                if (bitmapInStackTopOrNull.Width != bitmap.Width ||
                    bitmapInStackTopOrNull.Height != bitmap.Height ||
                    bitmapInStackTopOrNull.PixelFormat != bitmap.PixelFormat)
                {
                    Clear();
                }
            }

            // don't keep more of these than specified.
            if (Count < MaximumNumberOfBitmapsToKeep)
            {
                concurrentStack.Push(bitmap);
            }
            else
            {
                // With a limit of 2 and two bitmaps already pooled, a third released one is
                // disposed here; a limit of zero or less disposes every release.
                Console.WriteLine($"{nameof(ReusableBitmaps)}: {FriendlyName} discarded extra bitmap.");
                bitmap.Dispose();
            }
        }

        public Bitmap GetBitmap(int desiredWidth_pixels, int desiredHeight_pixels, PixelFormat desiredPixelFormat)
        {
            Bitmap? bitmap = null;
            // Only the top bitmap is checked. On a mismatch it is disposed, the remaining pool is
            // cleared and a new bitmap is allocated.
            if (concurrentStack.TryPop(out var bitmapInStackTopOrNull))
            {
                if (bitmapInStackTopOrNull.Width == desiredWidth_pixels &&
                    bitmapInStackTopOrNull.Height == desiredHeight_pixels &&
                    bitmapInStackTopOrNull.PixelFormat == desiredPixelFormat)
                {
                    bitmap = bitmapInStackTopOrNull;
                }
                else
                {
                    bitmapInStackTopOrNull.Dispose();
                    Clear();
                }
            }

            // Null here means the pool was empty or its top bitmap had the wrong shape.
            if (bitmap == null)
            {
                Console.WriteLine($"{nameof(ReusableBitmaps)}: {FriendlyName} allocated.");
            }
            // The caller owns the returned bitmap until it is passed back to ReleaseBitmap.
            return bitmap ?? new Bitmap(desiredWidth_pixels, desiredHeight_pixels, desiredPixelFormat);
        }

        /// <summary>
        /// Pops until the stack is empty, disposing each bitmap as it is removed.
        /// </summary>
        public void Clear()
        {
            while (concurrentStack.TryPop(out var bitmap))
            {
                bitmap.Dispose();
            }
        }

        #endregion

        public int Count => concurrentStack.Count;

        #region Private Fields

        private readonly ConcurrentStack<Bitmap> concurrentStack = new ConcurrentStack<Bitmap>();

        #endregion

    }
}
