/*
 * Encodes video into a file; as a blittable it gives pixel access, and it also starts and stops
 * encoding, writes indexed frames, sets a cursor and estimates file size.
 */
using System;

namespace Evdevo.BrisaRa
{
    public interface IVideoFileEncoder : IBlittable, IDisposable
    {
        string ContentType { get; }
        string FileExtension { get; }
        int FramesPerSecond { get; }
        void StartEncoding(string filePath, int width, int height);
        void StopEncoding();
        void WriteFrame(int frameIndex);
        void SetCursor(object cursor, CorePoint position);
        long EstimateFileSize(int width, int height, TimeSpan duration);
    }
}
