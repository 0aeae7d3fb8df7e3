/*
 * Bit flags naming border edges; AllOuter is the four sides and All adds Inner.
 */
using System;

namespace Evdevo.BrisaRa
{
  [Flags]
  public enum BorderEdges
  {
    None = 0x00,

    Top = 0x01,

    Bottom = 0x02,

    Left = 0x04,

    Right = 0x08,

    Inner = 0x10,

    AllOuter = Top | Bottom | Left | Right,

    All = Top | Bottom | Left | Right | Inner,
  }
}
