using System.Diagnostics;

namespace Thorlabs.TELDEVIA.Core
{
    public static class Debugging
    {
        /// <summary>
        /// Breaks into the debugger when one is attached; otherwise does nothing.
        /// </summary>
        public static void Break()
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }
    }
}
