/*
 * Static guards that turn a failed check into an exception: a false condition gives
 * InvalidOperationException, a null value ArgumentNullException, and a null, empty or white-space
 * string ArgumentException naming the parameter.
 */
using System;

namespace Thorlabs.TELDEVIA.Core
{
    /// <summary>
    /// Checks that throw when a condition the code relies on does not hold.
    /// </summary>
    public static class Verify
    {
        public static void IsTrue(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        public static void IsFalse(bool condition, string message)
        {
            // Reuses IsTrue with the condition negated, so a true condition throws
            // InvalidOperationException with the given message.
            IsTrue(!condition, message);
        }

        public static void IsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void IsNotNullOrWhitespace(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"'{name}' is null, empty or white space.", name);
            }
        }
    }
}
