/*
 * Reports running totals of bytes sent and received as 64-bit counts.
 */
namespace Evdevo.BrisaRa
{
  public interface IStreamStatistics
  {
    long BytesSent { get; }
    long BytesReceived { get; }
  }
}
