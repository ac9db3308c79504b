using System;

namespace Thorlabs.TELDEVIA.Core
{
    /// <summary>
    /// An exception with a message for the user and an optional detailed message for experts.
    /// </summary>
    public abstract class ExceptionBase : Exception
    {
        protected ExceptionBase(string message, string expertMessageOrNull, Exception innerExceptionOrNull = null)
            : base(message, innerExceptionOrNull)
        {
            ExpertMessageOrNull = expertMessageOrNull;
        }

        public string ExpertMessageOrNull { get; }
    }

    public class GeneralException : ExceptionBase
    {
        public GeneralException(string message, string expertMessageOrNull, Exception innerException)
            : base(message, expertMessageOrNull, innerException)
        {
        }

        public GeneralException(string message, string expertMessageOrNull)
            : base(message, expertMessageOrNull)
        {
        }

        public GeneralException(string message)
            : base(message, null)
        {
        }
    }

    /// <summary>
    /// Thrown when one or more cleanup steps failed.
    /// </summary>
    public class CleanupException : ExceptionBase
    {
        public CleanupException(string message, string expertMessageOrNull)
            : base(message, expertMessageOrNull)
        {
        }

        public CleanupException(string message)
            : base(message, null)
        {
        }
    }
}
