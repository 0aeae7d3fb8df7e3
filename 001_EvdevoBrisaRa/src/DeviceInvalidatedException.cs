/*
 * Exception signalling that the current sound device is no longer valid, optionally wrapping the
 * underlying cause under a fixed message.
 */
using System;

namespace Evdevo.BrisaRa
{
  public class DeviceInvalidatedException : SoundException
  {
    public DeviceInvalidatedException(Exception innerException) : base("The current sound device is no longer valid.",
      innerException)
    {
    }

    public DeviceInvalidatedException()
    {
    }
  }
}
