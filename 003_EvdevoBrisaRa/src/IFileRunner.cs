/*
 * Runs the file at a path, optionally in silent elevated mode.
 */
namespace Evdevo.BrisaRa
{
    public interface IFileRunner
    {
        void RunFile(string filePath, bool silentElevated);
    }
}
