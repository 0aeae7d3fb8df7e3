/*
 * A disposable compressor contract: feed input with SetInput while NeedsInput, then call Process
 * into an output buffer with a flush type.
 */
using System;

namespace Evdevo.BrisaRa
{
  public interface IDeflateBase : IDisposable
  {
    bool NeedsInput { get; }
    int Process(byte[] buffer, int offset, int count, DeflaterFlushType flushType);
    void SetInput(byte[] buffer, int offset, int count);
  }
}
