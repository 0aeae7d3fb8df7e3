using System;
using System.Windows.Forms;

namespace Evdevo.BrisaRa
{
    static class Program
    {
        /// <summary>
        /// Client.exe "?Host=127.0.0.1:8041&amp;SessionID=…&amp;EncryptionKey=…&amp;ProcessType=Host"
        /// or the same pairs as separate arguments (Host=… SessionID=… …).
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var clientLaunchParameters = ClientLaunchParameters.FromQueryString(string.Join("&", args));

            Application.Run(new HostClient(clientLaunchParameters));
        }
    }
}
