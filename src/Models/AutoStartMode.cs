namespace Daq.Library.Models
{
    /// <summary>
    /// Auto-start configuration modes for AcQ mini.
    /// </summary>
    public enum AutoStartMode : byte
    {
        /// <summary>
        /// Auto-start disabled - manual start only.
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Auto-start enabled - start recording immediately when software starts.
        /// </summary>
        Enabled = 1,

        /// <summary>
        /// Start after software start - wait for user start.
        /// </summary>
        AfterStart = 2,

        /// <summary>
        /// Prestart - enable prestart recording mode.
        /// </summary>
        Prestart = 3
    }
}
