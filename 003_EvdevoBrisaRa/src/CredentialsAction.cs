/*
 * Two ways of handling credentials: prompt for storage or send them to the screen.
 */
namespace Evdevo.BrisaRa
{
    public enum CredentialsAction
    {
        PromptForStorage,
        SendToScreen
    }
}
