#nullable enable

using Thorlabs.TELDEVIA.CoreInterfaces;

namespace Thorlabs.TELDEVIA.Core
{
    /// <summary>
    /// A DisposableViewModelBase that supports the CanClose feature where the user can specify whether the view model can close.
    /// </summary>
    public abstract class CloseableViewModelBase : DisposableViewModelBase
    {
        #region Construction and Destruction

        protected CloseableViewModelBase(IMessageReporter messageReporter) : base(messageReporter)
        {
        }

        /// <summary>
        /// Base disposal runs fully before the check. Dispose then throws unless CanClose or
        /// SuppressCanClose was called beforehand.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                base.Dispose();
            }
            finally
            {
                if (!isCanCloseCalled)
                {
                    throw new CleanupException($"{nameof(CanClose)} not called on view model of type '{GetType()}' before calling Dispose.");
                }
            }
        }

        #endregion //Construction and Destruction

        #region Public Methods

        /// <summary>
        /// An override that neither calls this nor SuppressCanClose leaves the flag unset, and
        /// Dispose will then throw.
        /// </summary>
        public virtual bool CanClose()
        {
            isCanCloseCalled = true;
            return true;
        }

        /// <summary>
        /// Suppresses the check for CanClose when this object is disposed. This should only be used by the GUI forms themselves.
        /// </summary>
        public void SuppressCanClose()
        {
            isCanCloseCalled = true;
        }

        #endregion //Public Methods

        #region Private Fields

        private bool isCanCloseCalled = false;

        #endregion

    }
}
