using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
    /// <summary>
    /// A panel that paints no background of its own, so what its parent paints shows through.
    /// </summary>
    public class TransparentPanel : Panel
    {
        public TransparentPanel()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = System.Drawing.Color.Transparent;
        }
    }
}
