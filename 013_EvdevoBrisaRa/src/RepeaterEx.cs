/*
 * A repeater whose default item template prints each data item's ToString text, and whose
 * separator is a line break, comma or tab chosen by Delimiter. Rebind rebuilds the items from the
 * data source, and AutoBindTextControls runs BindTextControls on each item as it is data-bound.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Evdevo.BrisaRa
{
    public class RepeaterEx : Repeater
    {
        public RepeaterEx()
        {
            // Templates assigned later, for example from markup, replace these defaults.
            ItemTemplate = new ItemTemplateImpl();
            // The separator template keeps a reference to this repeater, so it reads Delimiter
            // when each separator is created rather than when the template is built.
            SeparatorTemplate = new SeparatorTemplateImpl()
                                    {
                                        Owner = this,
                                    };
        }

        public bool AutoBindTextControls { get; set; }

        public Delimiter Delimiter { get; set; }

        public void Rebind()
        {
            Controls.Clear();
            // Passing true builds the hierarchy from the data source rather than from view state.
            CreateControlHierarchy(true);
        }

        protected override void OnItemDataBound(RepeaterItemEventArgs e)
        {
            if (AutoBindTextControls)
                e.Item.BindTextControls();

            base.OnItemDataBound(e);
        }

        class ItemTemplateImpl : ITemplate
        {
            public void InstantiateIn(Control container)
            {
                var literal = new LiteralControl();

                literal.DataBinding +=
                    (sender, e) =>
                        {
                            literal.Text = ((RepeaterItem)((Control)sender).NamingContainer).DataItem.ToString();
                        };

                container.Controls.Add(literal);
            }
        }

        class SeparatorTemplateImpl : ITemplate
        {
            public RepeaterEx Owner { get; set; }

            public void InstantiateIn(Control container)
            {
                string text = null;

                // Any other Delimiter value leaves text null, and no separator is added.
                if (Owner.Delimiter == BrisaRa.Delimiter.LineBreak)
                    text = "<br />";
                else if (Owner.Delimiter == BrisaRa.Delimiter.Comma)
                    text = ", ";
                else if (Owner.Delimiter == BrisaRa.Delimiter.Tab)
                    text = "\t";

                if (text != null)
                    container.Controls.Add(new LiteralControl(text));
            }
        }
    }
}
