namespace Evdevo.BrisaRa
{
    /// <summary>
    /// The screen quality presets a host can ask the guest for; the index into AvailableSchemes is
    /// what QualitySchemeMessage carries.
    /// </summary>
    public class QualityScheme
    {
        public static readonly QualityScheme[] AvailableSchemes =
        {
            new QualityScheme("Low Quality (Grayscale)", ScreenQualityLevel.Low),
            new QualityScheme("Medium Quality", ScreenQualityLevel.Medium),
            new QualityScheme("High Quality", ScreenQualityLevel.High),
        };

        public QualityScheme(string description, ScreenQualityLevel qualityLevel)
        {
            Description = description;
            QualityLevel = qualityLevel;
        }

        public string Description { get; private set; }

        public ScreenQualityLevel QualityLevel { get; private set; }
    }
}
