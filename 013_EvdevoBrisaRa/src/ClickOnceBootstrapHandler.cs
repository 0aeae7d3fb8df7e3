/*
 * Serves the client bootstrap executable through ClickOnceExecutableHandler, which embeds the
 * launch URL into it.
 */
namespace Evdevo.BrisaRa
{
    public class ClickOnceBootstrapHandler : ClickOnceExecutableHandler
    {
        protected override string ExecutableBaseName
        {
            get { return "Evdevo.BrisaRa.ClientBootstrap"; }
        }
    }
}
