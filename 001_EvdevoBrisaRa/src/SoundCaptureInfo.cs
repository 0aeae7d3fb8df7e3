namespace Evdevo.BrisaRa;


/// <summary>
/// Immutable snapshot of capture levels; the array is held as passed, not copied.
/// </summary>
public class SoundCaptureInfo
{
  public SoundCaptureInfo(float[] diagnosticLevels, float soundLevel, bool currentlySending)
  {
    DiagnosticLevels = diagnosticLevels;
    SoundLevel = soundLevel;
    CurrentlySending = currentlySending;
  }

  public float[] DiagnosticLevels { get; private set; }
  public float SoundLevel { get; private set; }
  public bool CurrentlySending { get; private set; }
}
