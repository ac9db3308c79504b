using System;

namespace Thorlabs.TELDEVIA.FenmeNexInterfaces
{
    /// <summary>
    /// Diagnostics messages are sent by the camera when it is in a state which would cause an error when sent a command.
    /// A typical scenario is calling arm when data is being exchanged with a computer.
    ///
    /// Example error message sent from the driver to application:
    ///
    ///     This command can cause conflict between user thread and the driver thread
    ///     Please upgrade Windows service pack if possible
    ///     Please upgrade the camera driver if possible
    ///     Please update the camera firmware if possible
    ///     Contact Thorlabs if the problem persists
    /// </summary>
    public class DiagnosticsMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Either message may be null; handlers must check both before use.
        /// </summary>
        public DiagnosticsMessageEventArgs(
			string publicErrorMessageOrNull,
			string privateErrorMessageOrNull)
        {
            // Public text is intended for display, private text for diagnostic logs.
            PublicErrorMessageOrNull = publicErrorMessageOrNull;
            PrivateErrorMessageOrNull = privateErrorMessageOrNull;
        }

        /// <summary>
        /// May be null
        /// </summary>
        public string PrivateErrorMessageOrNull { get; }

        /// <summary>
        /// May be null
        /// </summary>
        public string PublicErrorMessageOrNull { get; }
    }
}
