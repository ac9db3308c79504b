using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Threading;

namespace Thorlabs.TELDEVIA.Core
{
    /// <summary>
    /// Base of the disposable classes: remembers that Dispose was called and raises PropertyChanged
    /// for a property named by a lambda. The Dispatcher is that of the thread that created the object.
    /// </summary>
    public abstract class DisposableBase : DispatcherObject, IDisposable, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsDisposed { get; private set; }

        public virtual void Dispose()
        {
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Raises PropertyChanged for the property that the lambda reads, as in RaisePropertyChanged(() => Property).
        /// </summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            var propertyName = ((MemberExpression)propertyExpression.Body).Member.Name;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
