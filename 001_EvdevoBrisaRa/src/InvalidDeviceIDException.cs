/*
 * Exception for a device ID that matches no available device, with a fixed message when wrapping a
 * cause.
 */
using System;

namespace Evdevo.BrisaRa
{
  public class InvalidDeviceIDException : SoundException
  {
    public InvalidDeviceIDException(Exception innerException) : base("The given device ID does not match any available devices.",
      innerException)
    {
    }

    public InvalidDeviceIDException()
    {
    }
  }
}
