/*
 * Unit tests for the core helpers: the Cleaner, the CSV Logger, the batcher for multiple-error
 * reports, the closeable view model's close check, colour-mapped images made from double arrays,
 * sRGB lookup tables, a bitmap pool, and a bounded work queue that runs on its own thread. Small
 * nested classes record reports, run an action on Dispose, and give the view model base a concrete
 * type. Each test builds its own objects, and the logger tests use uniquely named temporary files
 * that they delete afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Thorlabs.TELDEVIA.Core;
using Thorlabs.TELDEVIA.CoreInterfaces;
using Xunit;

namespace Thorlabs.TELDEVIA.Tests
{
    public class CoreTests
    {
        // Records the reports it is given.
        internal class Recorder : IMessageReporter
        {
            /// <summary>
            /// Locked in ReportMessage because WorkQueue reports from its own thread.
            /// </summary>
            public readonly List<(string Public, string Expert, MessageTypeHint Hint)> Messages = new List<(string, string, MessageTypeHint)>();

            public void ReportMessage(string publicMessage, string expertMessageOrNull, MessageTypeHint messageTypeHint)
            {
                lock (Messages) Messages.Add((publicMessage, expertMessageOrNull, messageTypeHint));
            }
        }

        /// <summary>
        /// Runs the given action on every Dispose call, so a test can see the disposal or make it
        /// throw.
        /// </summary>
        private class Disposal : IDisposable
        {
            private readonly Action onDispose;
            public Disposal(Action onDispose) { this.onDispose = onDispose; }
            public void Dispose() => onDispose();
        }

        private class ViewModel : CloseableViewModelBase
        {
            /// <summary>
            /// Passes null to the base constructor; these tests use only the close check and
            /// Dispose.
            /// </summary>
            public ViewModel() : base(null) { }
        }

        [Fact]
        public void Cleaner_RunsEveryStep_AndThrowsTheirMessagesTogether()
        {
            var ran = new List<string>();
            var failing = new Disposal(() => { ran.Add("dispose"); throw new InvalidOperationException("first failed"); });
            var ex = Assert.Throws<CleanupException>(() =>
            {
                using (var cleaner = new Cleaner())
                {
                    // DisposeObject disposes the object and sets the variable to null even though
                    // Dispose throws; that failure becomes the first message.
                    cleaner.DisposeObject(ref failing);
                    cleaner.Clean(() => ran.Add("clean"));
                    // A null step is skipped and adds no message.
                    cleaner.Clean(null);
                    // A failing step does not stop later ones; when the cleaner is disposed, all
                    // messages are joined by newlines in the order they arose.
                    cleaner.Clean(() => throw new InvalidOperationException("second failed"));
                    cleaner.AddMessage("third note");
                }
            });
            Assert.Equal(new[] { "dispose", "clean" }, ran);
            Assert.Null(failing);
            Assert.Equal("first failed\nsecond failed\nthird note", ex.Message);
            // With no failures and no messages, disposing throws nothing.
            using (new Cleaner()) { }
        }

        [Fact]
        public void Cleaner_GivenAnException_RethrowsItAloneOrWithTheCleanupErrors()
        {
            var original = new InvalidOperationException("original");
            // Given an exception but no cleanup messages, Dispose throws a GeneralException with
            // that exception as InnerException.
            var wrapped = Assert.Throws<GeneralException>(() => new Cleaner(original).Dispose());
            Assert.Same(original, wrapped.InnerException);
            // With a cleanup message as well, both texts go into one CleanupException.
            var combined = Assert.Throws<CleanupException>(() => { using (var c = new Cleaner(original)) c.AddMessage("cleanup failed"); });
            Assert.Contains("original", combined.Message);
            Assert.Contains("cleanup failed", combined.Message);
        }

        [Theory]
        [InlineData(false, "construct failed")]
        [InlineData(true, "construct failed\nWhile cleaning up: dispose failed")]
        public void CleanConstructor_DisposesAndThrowsConstructorException(bool disposeThrows, string expected)
        {
            var disposed = false;
            var half = new Disposal(() => { disposed = true; if (disposeThrows) throw new IOException("dispose failed"); });
            // CleanConstructor disposes the half-built object before it throws; a failing Dispose
            // adds a "While cleaning up" line, and the expert text names the object's type.
            var ex = Assert.Throws<ConstructorException>(() => Cleaner.CleanConstructor(half, new InvalidOperationException("construct failed")));
            Assert.True(disposed);
            Assert.Equal(expected, ex.Message);
            Assert.Contains(typeof(Disposal).ToString(), ex.ExpertMessageOrNull);
        }

        [Fact]
        public void Logger_WritesCsvLines_LeavesOutDebugging_AndClosesOnDispose()
        {
            var path = Path.Combine(Path.GetTempPath(), "teldevia_log_" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                var logger = new Logger(path);
                // Construction writes a first line, and a null expert message is written as an
                // empty quoted field.
                Assert.Contains(", \"Logger: Log initialized.\", \"\"", logger.GetLogFileAsString());
                // Quotes inside a field are doubled, CRLF becomes the text <CRLF>, and the comma
                // stays inside its quoted field, so each report stays one CSV line.
                logger.ReportMessage("He said \"hi\", then\r\nleft", "x,y", MessageTypeHint.None);
                // Debugging reports are not written and reports after Dispose are ignored, which
                // leaves exactly three lines: initialized, this message, and finalized.
                logger.ReportMessage("hidden", null, MessageTypeHint.Debugging);
                logger.Dispose();
                logger.ReportMessage("too late", null, MessageTypeHint.None);

                var lines = File.ReadAllLines(path);
                Assert.Equal(3, lines.Length);
                Assert.EndsWith(", \"He said \"\"hi\"\", then<CRLF>left\", \"x,y\"", lines[1]);
                Assert.EndsWith(", \"Logger: Log finalized.\", \"\"", lines[2]);
                // The first field, up to the first comma and space, is a timestamp that DateTime
                // can parse.
                Assert.True(DateTime.TryParse(lines[1].Substring(0, lines[1].IndexOf(", ", StringComparison.Ordinal)), out _));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Logger_FileHeldOpenForAMoment_WritesItsMessagesOnceItIsFree()
        {
            var path = Path.Combine(Path.GetTempPath(), "teldevia_log_" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                var logger = new Logger(path);
                // Holds the file with no sharing for 300 ms; the message reported meanwhile must
                // still reach the file after it is freed.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    logger.ReportMessage("while held", null, MessageTypeHint.None);
                    Thread.Sleep(300);
                }
                logger.ReportMessage("after", null, MessageTypeHint.None);
                logger.Dispose();
                var text = File.ReadAllText(path);
                Assert.Contains("while held", text);
                Assert.Contains("after", text);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Logger_UnwritablePath_FailsInTheConstructor()
        {
            // The directory does not exist, so the failure to open the file shows up as a
            // ConstructorException.
            var path = Path.Combine(Path.GetTempPath(), "teldevia_missing_" + Guid.NewGuid().ToString("N"), "log.csv");
            Assert.Throws<ConstructorException>(() => new Logger(path));
        }

        [Fact]
        public void MessageReportDisplayBatcher_PassesOthersOn_AndSendsMultipleErrorsOnceOnDispose()
        {
            var reporter = new Recorder();
            var batcher = new MessageReportDisplayBatcher(reporter);
            // MultipleErrors reports are held back, while other hints go straight to the inner
            // reporter.
            batcher.ReportMessage("A", "a detail", MessageTypeHint.MultipleErrors);
            batcher.ReportMessage("now", null, MessageTypeHint.None);
            batcher.ReportMessage("B", null, MessageTypeHint.MultipleErrors);
            Assert.Equal(new[] { "now" }, reporter.Messages.Select(m => m.Public));

            batcher.Dispose();
            // A second Dispose sends nothing, and neither does a batcher that holds no reports, so
            // exactly one combined report follows the immediate one.
            batcher.Dispose();
            new MessageReportDisplayBatcher(reporter).Dispose();
            Assert.Equal(2, reporter.Messages.Count);
            // Public texts are numbered one per line; each expert text gets a "Message #n" header
            // and a dashed line, and B's null expert text becomes an empty line.
            Assert.Equal(("1: A\n2: B\n", "Message #1:\na detail\n----------\nMessage #2:\n\n----------\n", MessageTypeHint.MultipleErrors), reporter.Messages[1]);
        }

        [Fact]
        public void CloseableViewModel_DisposeThrowsUnlessCanCloseOrSuppressWasCalled()
        {
            var unasked = new ViewModel();
            // Dispose throws unless CanClose or SuppressCanClose was called first, yet the object
            // still counts as disposed.
            Assert.Throws<CleanupException>(() => unasked.Dispose());
            Assert.True(unasked.IsDisposed);

            var closed = new ViewModel();
            Assert.True(closed.CanClose());
            closed.Dispose();
            var suppressed = new ViewModel();
            suppressed.SuppressCanClose();
            suppressed.Dispose();
        }

        // One row: below the low limit, palette index 128, index 224, above the high limit (clamped, else it would throw).
        [Theory]
        [InlineData(DoubleArrayToImage.ColorMaps.Gray, 0x000000, 0x808080, 0xE0E0E0)]
        [InlineData(DoubleArrayToImage.ColorMaps.Hot, 0x000000, 0xFF5500, 0xFFFF7F)]
        [InlineData(DoubleArrayToImage.ColorMaps.Jet, 0x00007F, 0x7FFF7F, 0xFF0000)]
        public void DoubleArrayToBitImage_MapsTheLimitsOntoThePalette(DoubleArrayToImage.ColorMaps map, int low, int middle, int index224)
        {
            // With limits 0 and 255 a value maps to the same palette index, so 128 gives Gray
            // 0x808080, and -50 clamps to index 0.
            using (var bitmap = DoubleArrayToImage.DoubleArrayToBitImage(new double[,] { { -50, 128, 224, 300 } }, 0, 255, map))
            {
                Assert.Equal(new Size(4, 1), bitmap.Size);
                // Masking with 0xFFFFFF drops the alpha byte before comparing.
                Assert.Equal(new[] { low, middle, index224 }, Enumerable.Range(0, 3).Select(x => bitmap.GetPixel(x, 0).ToArgb() & 0xFFFFFF));
            }
        }

        [Theory]
        [InlineData(5, 5)]
        [InlineData(6, 5)]
        public void DoubleArrayToBitImage_RefusesLimitsThatAreNotIncreasing(double low, double high)
        {
            // Equal limits and a low limit above the high one are both refused.
            Assert.Throws<GeneralException>(() => DoubleArrayToImage.DoubleArrayToBitImage(new double[1, 1], low, high, DoubleArrayToImage.ColorMaps.Gray));
        }

        [Fact]
        public void GetStandardRGB_LUT_EncodesLinearLevelsAsStandardRGB()
        {
            var lut8 = StandardRGB_LUTs.GetStandardRGB_LUT(8, StandardRGB_LUTs.NormalRootValueOfStandardRGBFormula);
            Assert.Equal(256, lut8.Count);
            Assert.Equal(0, lut8[0]);
            Assert.Equal(187, lut8[128]); // power segment: 1.055 * (128/255)^(1/2.4) - 0.055 = 0.7367
            // The output levels span the input's own range, so the 12-bit table turns level 12
            // into a 12-bit level, not an 8-bit one.
            var lut12 = StandardRGB_LUTs.GetStandardRGB_LUT(12, StandardRGB_LUTs.NormalRootValueOfStandardRGBFormula);
            Assert.Equal(4096, lut12.Count);
            Assert.Equal(155, lut12[12]); // linear segment near black: 12 * 12.92
            // Every entry is at least its predecessor, across all 4096 levels.
            Assert.True(lut12.Zip(lut12.Skip(1), (a, b) => a <= b).All(x => x));
        }

        [Fact]
        public void ReusableBitmaps_ReusesOneShape_AndDisposesWhatItCannotKeep()
        {
            // The pool keeps at most one bitmap.
            using (var pool = new ReusableBitmaps(1, "test"))
            {
                var a = pool.GetBitmap(4, 3, PixelFormat.Format24bppRgb);
                var b = pool.GetBitmap(4, 3, PixelFormat.Format24bppRgb);
                pool.ReleaseBitmap(a);
                // The pool already holds a, so b, which has the same shape, is disposed; a
                // disposed Bitmap throws ArgumentException on Width.
                pool.ReleaseBitmap(b);
                Assert.Equal(1, pool.Count);
                Assert.Throws<ArgumentException>(() => b.Width);
                // A request for the kept shape returns the pooled instance itself.
                Assert.Same(a, pool.GetBitmap(4, 3, PixelFormat.Format24bppRgb));

                pool.ReleaseBitmap(a);
                var c = new Bitmap(5, 5, PixelFormat.Format24bppRgb);
                // A bitmap of another shape replaces the held one, which is disposed, and the next
                // 5 by 5 request returns it.
                pool.ReleaseBitmap(c);
                Assert.Throws<ArgumentException>(() => a.Width);
                Assert.Same(c, pool.GetBitmap(5, 5, PixelFormat.Format24bppRgb));
            }
        }

        [Fact]
        public void WorkQueue_HandlesItemsOnceInOrderOnItsThread_AndDiscardsTheOldest()
        {
            var handled = new List<int>();
            var threads = new HashSet<int>();
            var started = new ManualResetEventSlim();
            var gate = new ManualResetEventSlim();
            var reporter = new Recorder();
            // Capacity 4, named Q; the handler blocks on gate, so items pile up while item 1 is
            // being handled.
            using (var queue = new WorkQueue<int>("Q", 4, reporter, (sender, item) =>
            {
                lock (handled)
                {
                    handled.Add(item);
                    threads.Add(Thread.CurrentThread.ManagedThreadId);
                }
                started.Set();
                gate.Wait();
                if (item == 4) throw new InvalidOperationException("bad 4");
            }))
            {
                // Waiting on started makes sure item 1 has left the queue, so items 2 to 5 fill
                // exactly its four places.
                Assert.True(queue.TryAdd(1, 0));
                Assert.True(started.Wait(5000));
                for (var i = 2; i <= 5; i++) Assert.True(queue.TryAdd(i, 0));
                // The queue is full, so the add fails after waiting 50 ms.
                Assert.False(queue.TryAdd(6, 50)); // full
                // Keeps the newest two items, 4 and 5, and drops 2 and 3.
                queue.DiscardAllButGivenNumberOfWorkItems(2);
                // The queue is not yet marked complete, so the wait times out.
                Assert.False(queue.WaitUntilQueueIsMarkedCompleteAndEmpty(50));
                gate.Set();
                // Once the queue is marked complete and drained, the wait succeeds and later adds
                // are refused.
                queue.MarkCompleteForAdding();
                Assert.True(queue.WaitUntilQueueIsMarkedCompleteAndEmpty(5000));
                Assert.False(queue.TryAdd(7, 0));
            }
            // The exception from item 4 is reported with the queue name in front and does not stop
            // item 5; all items run on one thread, not the test's.
            Assert.Equal(new[] { 1, 4, 5 }, handled);
            Assert.Single(threads);
            Assert.DoesNotContain(Thread.CurrentThread.ManagedThreadId, threads);
            Assert.Equal("Q: bad 4", reporter.Messages.Single().Public);
        }
    }
}
