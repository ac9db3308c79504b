/*
 * Builds a two-level error from a constructor failure and an optional cleanup failure: the short
 * text joins the two Message values, while the detailed text names the type and appends the full
 * ToString output of both exceptions.
 */
using System;

namespace Thorlabs.TELDEVIA.Core
{
    public class ConstructorException : ExceptionBase
    {
        public ConstructorException(Type constructingClassType, Exception constructorException,
            Exception? disposingExceptionOrNull)
            : base(
                constructorException.Message + (disposingExceptionOrNull == null
                    ? string.Empty
                    : "\nWhile cleaning up: " + disposingExceptionOrNull.Message),
                "'" + constructingClassType + "' did not initialize successfully:\n" + constructorException +
                (disposingExceptionOrNull == null
                    ? string.Empty
                    : "\nClean-up exception: " + disposingExceptionOrNull))
        {
        }
    }
}
