using Thorlabs.TELDEVIA.CoreInterfaces;

namespace Thorlabs.TELDEVIA.Core
{
    /// <summary>
    /// A disposable view model that reports its messages to the given message reporter.
    /// </summary>
    public abstract class DisposableViewModelBase : DisposableBase
    {
        protected DisposableViewModelBase(IMessageReporter messageReporter)
        {
            MessageReporter = messageReporter;
        }

        public IMessageReporter MessageReporter { get; }
    }
}
