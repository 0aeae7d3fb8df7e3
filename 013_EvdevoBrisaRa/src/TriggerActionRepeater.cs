/*
 * These property names follow TypedTemplateRepeater's pattern of type name plus ItemTemplate,
 * giving each trigger action type its own template.
 */
using System.Web.UI;

namespace Evdevo.BrisaRa
{
    public class TriggerActionRepeater : TypedTemplateRepeater
    {
        public ITemplate SmtpTriggerActionItemTemplate { get; set; }

        public ITemplate HttpTriggerActionItemTemplate { get; set; }
    }
}
