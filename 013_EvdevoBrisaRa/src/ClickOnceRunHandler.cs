/*
 * Serves the main client executable through ClickOnceExecutableHandler, which embeds the launch
 * URL into it.
 */
namespace Evdevo.BrisaRa
{
    public class ClickOnceRunHandler : ClickOnceExecutableHandler
    {
        protected override string ExecutableBaseName
        {
            get { return "Evdevo.BrisaRa.Client"; }
        }
    }
}
