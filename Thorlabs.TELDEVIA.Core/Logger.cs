using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Thorlabs.TELDEVIA.CoreInterfaces;

namespace Thorlabs.TELDEVIA.Core
{

    /// <summary>
    /// The logger class writes messages to a log titled FilePathWithFileExtension with a public message and an optional expert message
    /// </summary>
    public class Logger : DisposableBase, ILogger
    {
        #region Construction and Destruction

        public Logger(string filePathWithFileExtension)
        {
            try
            {
                FilePathWithFileExtension = filePathWithFileExtension;
                // The header is written synchronously, so an unwritable path fails inside the
                // constructor instead of in the background task.
                File.AppendAllText(filePathWithFileExtension, $"{DateTime.Now:O}, \"{nameof(Logger)}: Log initialized.\", \"\"{Environment.NewLine}");
                taskWriteFile = new Task(() =>
                {
                    var sb = new StringBuilder();
                    // After exit is requested, the loop keeps running until the queue is empty and
                    // the batch is written, so messages queued before Dispose still reach the file.
                    while (!isTaskExitRequested_volatile || blockingCollection.Count > 0 || sb.Length > 0)
                    {
                        if (blockingCollection.TryTake(out var msg))
                        {
                            sb.Append(msg + Environment.NewLine);
                        }

                        // Messages are batched into one append whenever the queue is momentarily
                        // empty. The loop sleeps 100 ms only when nothing is waiting to be
                        // written.
                        if (blockingCollection.Count == 0)
                        {
                            if (sb.Length > 0)
                            {
                                try
                                {
                                    File.AppendAllText(FilePathWithFileExtension, sb.ToString());
                                    sb.Clear();
                                }
                                catch (IOException) when (!isTaskExitRequested_volatile)
                                {
                                    // The file is held open elsewhere for a moment: the text stays
                                    // in sb and goes out on a later pass. On exit the error ends
                                    // the task and Dispose reports it.
                                    Thread.Sleep(100);
                                }
                            }
                            else
                            {
                                Thread.Sleep(100);
                            }
                        }
                    }

                    Verify.IsTrue(isTaskExitRequested_volatile && blockingCollection.Count == 0, "The logger exited before completing all writes.");
                });
                taskWriteFile.Start();
            }
            catch (Exception ex)
            {
                Cleaner.CleanConstructor(this, ex);
            }
        }

        public override void Dispose()
        {
            using (var cleaner = new Cleaner())
            {
                // The final message is queued before base.Dispose, because ReportMessage drops
                // messages once the object is disposed.
                cleaner.Clean(() => ReportMessage("Logger: Log finalized.", null, MessageTypeHint.None));
                cleaner.Clean(() => base.Dispose());
                if (blockingCollection != null)
                {
                    // Adding is closed before the exit flag is set. Wait lets the writer flush the
                    // rest, and any task exception surfaces through the cleaner.
                    blockingCollection.CompleteAdding();
                    isTaskExitRequested_volatile = true;
                    cleaner.Clean(() => taskWriteFile?.Wait());
                    taskWriteFile = null;
                }

                // After this, GetLogFileAsString fails on the null path and returns an empty
                // string.
                FilePathWithFileExtension = null;
            }
        }

        #endregion //Construction and Destruction

        #region Public Properties

       
        /// <summary>
        /// The path to the log
        /// </summary>
        public string FilePathWithFileExtension { get; private set; }


        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the logger text as a string
        /// </summary>
        public string GetLogFileAsString()
        {
            try
            {
                return File.ReadAllText(FilePathWithFileExtension);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error reading from log:\n\n" + ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Polls for up to about 10 seconds, then breaks into the debugger and returns. An empty
        /// queue can mean messages are taken but not yet appended to the file.
        /// </summary>
        public void WaitUntilLogQueueEmpty()
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                while (blockingCollection.Count > 0)
                {
                    if (stopwatch.ElapsedMilliseconds > 10000)
                    {
                        Debugger.Break();
                        break;
                    }
                    Thread.Sleep(100); // wait for the file recorder to catch up.
                }
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// Adds a message to the log
        /// </summary>
        public void ReportMessage(string publicMessage, string? expertMessageOrNull, MessageTypeHint messageTypeHint)
        {
            if (IsDisposed)
            { // Avoid "The AddingComplete property has been set" exception below.
                return;
            }

            if (messageTypeHint == MessageTypeHint.Debugging)
            { // Avoid cluttering the log with debugging messages.
                return;
            }
            try
            {
                // One CSV line: a round-trip ISO 8601 timestamp, then the quoted public and expert
                // columns. A null expert message gives an empty column.
                var messageToAdd = $"{DateTime.Now:O}, \"{Utilities.GetCSVSafeColumn_doesNotIncludeDoubleQuoteDelimiters(publicMessage)}\", \"{(expertMessageOrNull == null ? string.Empty : Utilities.GetCSVSafeColumn_doesNotIncludeDoubleQuoteDelimiters(expertMessageOrNull))}\"";
                blockingCollection.Add(messageToAdd);
            }
            catch (Exception ex)
            {
                // Logging failures go to Trace and never reach the caller.
                Trace.WriteLine("Error writing to log:\n\n" + ex);
            }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Queue of messages waiting to be written to the log file
        /// </summary>
        private readonly BlockingCollection<string> blockingCollection = new BlockingCollection<string>();

        private volatile bool isTaskExitRequested_volatile;
        private Task? taskWriteFile;

        #endregion
    }

}
