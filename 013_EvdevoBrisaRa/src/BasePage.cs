/*
 * Base page that carries RequiresAuthentication and always renders uplevel markup, whatever
 * browser is detected.
 */
using System.Web.UI;

namespace Evdevo.BrisaRa
{
    [RequiresAuthentication]
    public class BasePage : Page
    {
        public BasePage()
        {
            ClientTarget = "Uplevel";
        }
    }
}
