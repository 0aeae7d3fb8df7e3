/*
 * Extends GridView in two ways. Rendering always uses separated borders with no grid lines. A data
 * source with no rows still yields a table with an optional header, an empty-data row and an
 * optional footer. CreateChildControls builds that table only when the base reports zero rows, and
 * it replaces every child control the base created.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Evdevo.BrisaRa
{
  public class GridViewEx: GridView
  {
    protected override void Render(HtmlTextWriter writer)
    {
      Style[HtmlTextWriterStyle.BorderCollapse] = "separate";
      GridLines = GridLines.None;
      try
      {
        // Calls GridView's non-public Render(writer, false) overload through reflection; if that
        // call fails for any reason, the public base Render is used instead.
        typeof(GridView).InvokeMember("Render", BindingFlags.NonPublic | BindingFlags.InvokeMethod | BindingFlags.Instance, null, this, new object[] { writer, false });
      }
      catch
      {
        base.Render(writer);
      }
    }

    protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
    {
      int count = base.CreateChildControls(dataSource, dataBinding);

      if (count == 0)
      {
        // The substitute table reuses the grid's own ID.
        Table table = new Table() { ID = this.ID };
        // All declared columns, hidden ones included; the visible ones set the span of the
        // empty-data cell.
        DataControlField[] columns = Columns.OfType<DataControlField>().ToArray();

        if (ShowHeader)
        {
          GridViewRow headerRow = this.CreateRow(-1, -1, DataControlRowType.Header, DataControlRowState.Normal);
          InitializeRow(headerRow, columns);
          table.Rows.Add(headerRow);
        }

        if (!String.IsNullOrEmpty(EmptyDataText) || EmptyDataTemplate != null)
        {
          GridViewRow emptyDataRow = this.CreateRow(-1, -1, DataControlRowType.EmptyDataRow, DataControlRowState.Normal);
          table.Rows.Add(emptyDataRow);
          // The cell spans only the visible columns: with 5 declared columns of which 2 are
          // hidden, ColumnSpan is 3.
          TableCell cell = new TableCell { ColumnSpan = columns.Count(c => c.Visible) };
          emptyDataRow.Cells.Add(cell);

          if (!String.IsNullOrEmpty(EmptyDataText))
            cell.Controls.Add(new LiteralControl(EmptyDataText));
          if (EmptyDataTemplate != null)
            EmptyDataTemplate.InstantiateIn(cell);
        }

        if (ShowFooter)
        {
          GridViewRow footerRow = this.CreateRow(-1, -1, DataControlRowType.Footer, DataControlRowState.Normal);
          InitializeRow(footerRow, columns);
          table.Rows.Add(footerRow);
        }

        // Clearing first drops whatever the base added, so the new table is the grid's only child.
        Controls.Clear();
        Controls.Add(table);
      }

      return count;
    }
  }
}
