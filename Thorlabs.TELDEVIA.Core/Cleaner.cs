/*
 * Collects failures from a series of cleanup steps so that every step runs even when an earlier
 * one throws, then raises them together when the Cleaner itself is disposed. DisposeObject, Clean
 * and AddMessage each append one line to a shared message string. Dispose then throws a
 * CleanupException if that string is non-empty, folding in any exception given to the constructor,
 * or else rethrows that exception as a GeneralException. CleanConstructor is a separate static
 * helper that disposes a half-built object and always throws.
 */
using System;

namespace Thorlabs.TELDEVIA.Core
{
    public class Cleaner : IDisposable
    {
        public Cleaner(Exception exceptionOrNullParam = null )
        {
            exceptionOrNull = exceptionOrNullParam;
        }

        /// <summary>
        /// A Dispose failure is recorded rather than thrown, and the caller's variable is set to
        /// null either way, so a second call with the same variable does nothing.
        /// </summary>
        public void DisposeObject<T>(ref T disposableObjectOrNull) where T : class, IDisposable
        {
            if (disposableObjectOrNull != null)
            {
                try
                {
                    disposableObjectOrNull.Dispose();
                }
                catch (Exception ex)
                {
                    message += ex.Message + "\n";
                }
            }
            disposableObjectOrNull = null;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            // The texts built below end in two newlines, and Trim removes them; with messages
            // "a\nb\n" and no stored exception, the CleanupException text is "a\nb".
            if (message != string.Empty)
            {
                var exceptionText = message + Environment.NewLine + Environment.NewLine;
                var fullExceptionText = message + Environment.NewLine + Environment.NewLine;

                if (exceptionOrNull != null)
                { //the class already has an exception saved in it.

                    //if the cleaning has errors then add that at the end.
                    exceptionText = exceptionOrNull.Message + Environment.NewLine + Environment.NewLine
                                    + "Cleanup:" + Environment.NewLine
                                    + message;

                    // The full text uses the stored exception's ToString, which adds its type and
                    // stack trace, where exceptionText uses only its Message.
                    fullExceptionText = exceptionOrNull + Environment.NewLine + Environment.NewLine
                                        + "Cleanup:" + Environment.NewLine
                                        + message;
                }

                exceptionText = exceptionText.Trim();
                fullExceptionText = fullExceptionText.Trim();
                throw new CleanupException(exceptionText, fullExceptionText == string.Empty ? null : fullExceptionText);
            }
            // Reached only when no step failed, so a stored exception still surfaces at the end of
            // a using block.
            if (exceptionOrNull != null)
            {
                throw new GeneralException(exceptionOrNull.Message, exceptionOrNull.ToString(), exceptionOrNull);
            }
        }

        public void AddMessage(string messageParam)
        {
            message += messageParam + "\n";
        }

        /// <summary>
        /// Always throws: a failure in the checks or in Dispose travels as the disposing exception
        /// beside the constructor's own.
        /// </summary>
        public static void CleanConstructor(IDisposable objectBeingConstructed, Exception constructingException)
        {
            Exception disposingException = null;
            try
            {
                Verify.IsNotNull(objectBeingConstructed, "objectBeingConstructed");
                Verify.IsNotNull(constructingException, "constructingException");
                objectBeingConstructed.Dispose();
            }
            catch (Exception ex)
            {
                disposingException = ex;
            }
            throw new ConstructorException(objectBeingConstructed.GetType(), constructingException, disposingException);
        }

        /// <summary>
        /// A null action is skipped.
        /// </summary>
        public void Clean(Action lambdaExpressionToCleanSomethingOrNull)
        {
            try
            {
                lambdaExpressionToCleanSomethingOrNull?.Invoke();
            }
            catch (Exception ex)
            {
                message += ex.Message + "\n";
            }
        }

        private readonly Exception exceptionOrNull;
        private string message = string.Empty;
    }
}
