namespace Evdevo.BrisaRa
{
    public static partial class ClientConstants
    {
        /// <summary>
        /// The zoom levels offered in the Zoom menus, smallest first.
        /// </summary>
        public static readonly float[] StandardScreenScales = { .25f, .5f, .75f, 1f, 1.25f, 1.5f, 2f };

        /// <summary>
        /// Window classes of the file manager's folder windows.
        /// </summary>
        public static readonly string[] ExplorerWindowClassNames = { "CabinetWClass", "ExploreWClass" };
    }
}
