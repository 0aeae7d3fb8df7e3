namespace Evdevo.BrisaRa
{
  /// <summary>
  /// A capturer whose streams can be ended and started again, for example when a new participant
  /// needs a fresh start message.
  /// </summary>
  public interface ICaptureStreamProducer
  {
    void RestartCaptureStreams();
  }
}
