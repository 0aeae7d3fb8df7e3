/*
 * Wizard that disables side-bar links to steps after the current one, so a user cannot jump ahead.
 * After the base class builds its controls, it finds the DataList whose ID equals DataListID and
 * enables each bound item only up to ActiveStepIndex.
 */
namespace Evdevo.BrisaRa
{
    using System.Linq;
    using System.Web.UI.WebControls;

    public class UnskippableWizard : Wizard
    {
        protected override void CreateControlHierarchy()
        {
            base.CreateControlHierarchy();

            var dataList =
                WebExtensions.GetAllControls(this)
                             .OfType<DataList>()
                             .Where(dl => dl.ID == DataListID)
                             .FirstOrDefault();

            if (dataList != null)
                dataList.ItemDataBound += OnDataListItemDataBound;
        }

        /// <summary>
        /// For example, with ActiveStepIndex 2, items 0, 1 and 2 stay enabled and items 3 and later
        /// are disabled.
        /// </summary>
        void OnDataListItemDataBound(object sender, DataListItemEventArgs e) { e.Item.Enabled = (e.Item.ItemIndex <= ActiveStepIndex); }
    }
}
