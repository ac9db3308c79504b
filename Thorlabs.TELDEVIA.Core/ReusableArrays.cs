using System;
using System.Collections.Concurrent;

namespace Thorlabs.TELDEVIA.Core
{
    /// <summary>
    /// Provides a mechanism for reusing arrays instead of allocating a new array each time one is needed.
    /// </summary>
    public class ReusableArrays<T>
    {
        public ReusableArrays(int maximumNumberOfArraysToKeep, string friendlyNameForDiagnostics)
        {
            MaximumNumberOfArraysToKeep = maximumNumberOfArraysToKeep;
            FriendlyName = friendlyNameForDiagnostics;
        }

        public string FriendlyName { get; }

        public int MaximumNumberOfArraysToKeep { get; }

        public int Count => concurrentStack.Count;

        public void ReleaseArray(T[] array)
        {
            // The pool holds arrays of one length only, as ReusableBitmaps holds bitmaps of one shape.
            if (concurrentStack.TryPeek(out var arrayInStackTop) && arrayInStackTop.Length != array.Length)
            {
                concurrentStack.Clear();
            }

            if (Count < MaximumNumberOfArraysToKeep)
            {
                concurrentStack.Push(array);
            }
        }

        public T[] GetArray(int length)
        {
            if (concurrentStack.TryPop(out var arrayInStackTop))
            {
                if (arrayInStackTop.Length == length)
                {
                    return arrayInStackTop;
                }
                concurrentStack.Clear();
            }

            return new T[length];
        }

        private readonly ConcurrentStack<T[]> concurrentStack = new ConcurrentStack<T[]>();
    }
}
