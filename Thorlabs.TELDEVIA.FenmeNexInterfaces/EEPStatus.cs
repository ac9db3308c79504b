namespace Thorlabs.TELDEVIA.FenmeNexInterfaces
{
    /// <summary>
    /// This enumeration specifies the different EEP statuses supported by some cameras.
    /// </summary>
    public enum EEPStatus
    {
        /// <summary>
        /// EEP is supported, but not current enabled.
        /// </summary>
        Disabled,
        /// <summary>
        /// EEP is supported and currently enabled.
        /// </summary>
        EnabledActive,
        /// <summary>
        /// EEP is supported and currently enabled, but the current exposure time is too short meaning the effect is not currently stable.
        /// </summary>
        EnabledInactive,
        /// <summary>
        /// EEP is supported and currently enabled, but the current exposure time is set to 0, so internal EEP has bulb behavior.
        /// </summary>
        EnabledBulb
    }
}
