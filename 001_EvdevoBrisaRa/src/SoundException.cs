/*
 * Base for sound errors; both device exceptions pass their fixed messages and causes through its
 * two-argument constructor.
 */
using System;

namespace Evdevo.BrisaRa
{
  public class SoundException : Exception
  {
    public SoundException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public SoundException()
    {
    }
  }
}
