namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The screen capturer of this process (used when this end shares its screen); the viewer
    /// reads which quality scheme it captures with.
    /// </summary>
    public abstract partial class ScreenCapturer
    {
        /// <summary>
        /// Index into QualityScheme.AvailableSchemes.
        /// </summary>
        public static int QualitySchemeIndex { get; set; }
    }
}
