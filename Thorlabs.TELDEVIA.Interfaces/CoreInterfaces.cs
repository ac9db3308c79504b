using System;

namespace Thorlabs.TELDEVIA.CoreInterfaces
{
    /// <summary>
    /// An inclusive range of values, such as the limits of a camera setting.
    /// </summary>
    public class Range<T>
    {
        public Range(T minimum, T maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public T Minimum { get; }

        public T Maximum { get; }
    }

    /// <summary>
    /// Tells a message reporter how a message is meant to be shown.
    /// </summary>
    public enum MessageTypeHint
    {
        None,
        Debugging,
        MultipleErrors
    }

    /// <summary>
    /// Receives messages meant for the user, with an optional detailed message for experts.
    /// </summary>
    public interface IMessageReporter
    {
        void ReportMessage(string publicMessage, string expertMessageOrNull, MessageTypeHint messageTypeHint);
    }

    /// <summary>
    /// A message reporter that writes the messages to a log until it is disposed.
    /// </summary>
    public interface ILogger : IMessageReporter, IDisposable
    {
    }

    /// <summary>
    /// A queue whose items are handed one at a time, in order, to a handler on a worker thread.
    /// </summary>
    public interface IWorkQueue<T> : IDisposable
    {
        bool TryAdd(T item, int timeout_ms);

        void MarkCompleteForAdding();

        void DiscardAllButGivenNumberOfWorkItems(int numberOfWorkItemsToKeep);

        bool WaitUntilQueueIsMarkedCompleteAndEmpty(int timeout_ms);
    }

    /// <summary>
    /// How the values of an image buffer are laid out: one mono value a pixel, or blue, green and red.
    /// </summary>
    public enum ImageDataFormat
    {
        MonoChrome,
        Bgr24
    }
}
