using System;
using System.Drawing;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A point in whole pixels, free of any UI library.
    /// </summary>
    [Serializable]
    public struct CorePoint
    {
        public CorePoint(int x, int y) : this()
        {
            this.X = x;
            this.Y = y;
        }

        public int X { get; set; }
        public int Y { get; set; }

        public Point ToPoint() { return new Point(this.X, this.Y); }

        public static CorePoint operator +(CorePoint a, CorePoint b) { return new CorePoint(a.X + b.X, a.Y + b.Y); }
        public static CorePoint operator -(CorePoint a, CorePoint b) { return new CorePoint(a.X - b.X, a.Y - b.Y); }
        public static bool operator ==(CorePoint a, CorePoint b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(CorePoint a, CorePoint b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is CorePoint && (CorePoint)obj == this; }
        public override int GetHashCode() { return Extensions.GetCombinedHashCode(0, this.X, this.Y); }
        public override string ToString() { return "{X=" + this.X + ",Y=" + this.Y + "}"; }
    }

    [Serializable]
    public struct CoreSize
    {
        public CoreSize(int width, int height) : this()
        {
            this.Width = width;
            this.Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }

        public Size ToSize() { return new Size(this.Width, this.Height); }

        public static CoreSize operator *(CoreSize s, float scale) { return new CoreSize((int)Math.Round(s.Width * scale), (int)Math.Round(s.Height * scale)); }
        public static bool operator ==(CoreSize a, CoreSize b) { return a.Width == b.Width && a.Height == b.Height; }
        public static bool operator !=(CoreSize a, CoreSize b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is CoreSize && (CoreSize)obj == this; }
        public override int GetHashCode() { return Extensions.GetCombinedHashCode(0, this.Width, this.Height); }
        public override string ToString() { return "{Width=" + this.Width + ",Height=" + this.Height + "}"; }
    }

    [Serializable]
    public struct CoreRect
    {
        public CoreRect(int x, int y, int width, int height) : this()
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }

        public CoreRect(CorePoint location, CoreSize size) : this(location.X, location.Y, size.Width, size.Height) { }

        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public int Right { get { return this.X + this.Width; } }
        public int Bottom { get { return this.Y + this.Height; } }
        public CorePoint Location { get { return new CorePoint(this.X, this.Y); } }
        public CoreSize Size { get { return new CoreSize(this.Width, this.Height); } }

        public Rectangle ToRectangle() { return new Rectangle(this.X, this.Y, this.Width, this.Height); }

        /// <summary>
        /// The overlap of the two, or the empty rectangle when they don't overlap.
        /// </summary>
        public static CoreRect Intersect(CoreRect a, CoreRect b)
        {
            int x = Math.Max(a.X, b.X), y = Math.Max(a.Y, b.Y);
            int right = Math.Min(a.Right, b.Right), bottom = Math.Min(a.Bottom, b.Bottom);
            return right > x && bottom > y ? new CoreRect(x, y, right - x, bottom - y) : new CoreRect();
        }

        public static CoreRect operator *(CoreRect r, float scale) { return new CoreRect((int)Math.Round(r.X * scale), (int)Math.Round(r.Y * scale), (int)Math.Round(r.Width * scale), (int)Math.Round(r.Height * scale)); }
        public static CoreRect operator +(CoreRect r, CorePoint offset) { return new CoreRect(r.Location + offset, r.Size); }
        public static CoreRect operator -(CoreRect r, CorePoint offset) { return new CoreRect(r.Location - offset, r.Size); }
        public static bool operator ==(CoreRect a, CoreRect b) { return a.Location == b.Location && a.Size == b.Size; }
        public static bool operator !=(CoreRect a, CoreRect b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is CoreRect && (CoreRect)obj == this; }
        public override int GetHashCode() { return Extensions.GetCombinedHashCode(0, this.X, this.Y, this.Width, this.Height); }
        public override string ToString() { return "{X=" + this.X + ",Y=" + this.Y + ",Width=" + this.Width + ",Height=" + this.Height + "}"; }
    }
}
