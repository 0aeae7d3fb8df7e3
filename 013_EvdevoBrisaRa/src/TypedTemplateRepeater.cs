/*
 * Adds a second, type-specific template to each item and alternating item, after the content from
 * the base template. The template is the public property named after the data item's type, or
 * after its nearest base type, followed by ItemTemplate.
 */
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Evdevo.BrisaRa
{
    public class TypedTemplateRepeater : RepeaterEx
    {
        protected override void InitializeItem(RepeaterItem item)
        {
            base.InitializeItem(item);

            if (item.ItemType == ListItemType.Item || item.ItemType == ListItemType.AlternatingItem)
            {
                var typedTemplate = this.GetTypedTemplateForItem(item.ItemIndex);

                if (typedTemplate != null)
                    typedTemplate.InstantiateIn(item);
            }
        }

        private ITemplate GetTypedTemplateForItem(int index)
        {
            // The data is enumerated again for each item to reach the one at index; a derived type
            // is tried before its base types, ending with Object.
            for (var itemType = this.GetData().OfType<object>().Skip(index).FirstOrDefault().SafeNav(dataItem => dataItem.GetType()); itemType != null; itemType = itemType.BaseType)
            {
                var itemTemplateProperty = this.GetType().GetProperty(itemType.Name + "ItemTemplate");

                // The first matching property wins even if it holds null, in which case no
                // template is added.
                if (itemTemplateProperty != null)
                    return (ITemplate)itemTemplateProperty.GetValue(this, null);
            }

            return null;
        }
    }
}
