using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// Window that shows trace text as it is written. Write may be called from any thread, also
  /// before the window is shown; the text waits until the window's thread appends it.
  /// </summary>
  public class TraceForm : Form
  {
    TextBox textBox;
    StringBuilder pendingText;

    public TraceForm()
    {
      pendingText = new StringBuilder();

      textBox = new TextBox();
      textBox.Multiline = true;
      textBox.ReadOnly = true;
      textBox.ScrollBars = ScrollBars.Both;
      textBox.WordWrap = false;
      textBox.Dock = DockStyle.Fill;
      textBox.Font = new Font(FontFamily.GenericMonospace, 9);

      ClientSize = new Size(800, 400);
      Controls.Add(textBox);
    }

    public void Write(string text)
    {
      lock (pendingText)
        pendingText.Append(text);

      if (IsHandleCreated)
        BeginInvoke(new MethodInvoker(AppendPendingText));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
      base.OnHandleCreated(e);

      AppendPendingText();
    }

    void AppendPendingText()
    {
      string text;

      lock (pendingText)
      {
        text = pendingText.ToString();
        pendingText.Length = 0;
      }

      if (text.Length != 0)
        textBox.AppendText(text);
    }
  }
}
