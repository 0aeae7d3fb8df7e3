namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Shows the folder that transfers and recordings go to.
    /// </summary>
    public interface IExplorerWindowManager
    {
        void RefreshExplorerWindow();
        void ActivateExplorerWindow();
    }
}
