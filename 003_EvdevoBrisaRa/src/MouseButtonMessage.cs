/*
 * Mouse button message carrying a button number and an UpOrDown flag, appending both to the base
 * MouseMessage text in ToString.
 */
namespace Evdevo.BrisaRa {
    [Message((byte)14)]
    public class MouseButtonMessage : MouseMessage {
        public int Button { get; set; }
        public bool UpOrDown { get; set; }

        public override string ToString()
        {
            return base.ToString() + ", Button: " + this.Button + ", UpOrDown: " + this.UpOrDown;
        }
    }
}
