// Stand-in for Windows Installer as seen through the WiX DTF API (Microsoft.Deployment.WindowsInstaller):
// Windows Installer, the host that loads custom action libraries and calls them, can't be had here.
// Only the members that 005's custom actions call, with the real signatures and enum values. The
// host's side is plain: a Session holds the install properties (CustomActionData is one of them,
// as a deferred action reads it), records every message an action sends, and answers user
// messages with UserMessageResult; ProductInstallation answers from a table the host fills.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
        public CustomActionAttribute()
        {
        }

        public CustomActionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public enum ActionResult
    {
        Success = 0,
        SkipRemainingActions = 259,
        UserExit = 1602,
        Failure = 1603,
        NotExecuted = 1626
    }

    /// <summary>
    /// The message kind sits in the high byte; a user message ORs in the MessageBox icon and
    /// button flags.
    /// </summary>
    public enum InstallMessage
    {
        FatalExit = 0,
        Error = 0x01000000,
        Warning = 0x02000000,
        User = 0x03000000,
        Info = 0x04000000
    }

    public enum MessageResult
    {
        Error = -1,
        None = 0,
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7
    }

    [Flags]
    public enum UserContexts
    {
        None = 0,
        UserManaged = 1,
        UserUnmanaged = 2,
        Machine = 4,
        All = UserManaged | UserUnmanaged | Machine,
        AllUserManaged = 8
    }

    public class Record : IDisposable
    {
        public Record(params object[] fields)
        {
        }

        public string FormatString { get; set; }

        public void Dispose()
        {
        }
    }

    public sealed class Session : IDisposable
    {
        readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// Every message sent, in order, with its kind and text.
        /// </summary>
        public List<KeyValuePair<InstallMessage, string>> Messages { get; } = new List<KeyValuePair<InstallMessage, string>>();

        /// <summary>
        /// What the user answers to a user message (a message box).
        /// </summary>
        public MessageResult UserMessageResult { get; set; } = MessageResult.OK;

        /// <summary>
        /// As in Windows Installer, a property that was never set reads as the empty string.
        /// </summary>
        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : String.Empty;
            }
            set
            {
                properties[property] = value ?? String.Empty;
            }
        }

        public MessageResult Message(InstallMessage messageType, Record record)
        {
            Messages.Add(new KeyValuePair<InstallMessage, string>(messageType, record.FormatString));

            return (messageType & (InstallMessage)0x7F000000) == InstallMessage.User ? UserMessageResult : MessageResult.None;
        }

        public void Dispose()
        {
        }
    }

    public class ProductInstallation
    {
        static readonly List<ProductInstallation> installedProducts = new List<ProductInstallation>();

        public ProductInstallation(string productCode)
        {
            ProductCode = productCode;
        }

        public string ProductCode { get; private set; }

        public string ProductName { get; set; }

        /// <summary>
        /// Host side: records a product as installed on this machine.
        /// </summary>
        public static void Install(ProductInstallation product)
        {
            installedProducts.Add(product);
        }

        /// <summary>
        /// The installed products with the code (all of them when the code is null). Every user
        /// and context is one here, so userSid and context select nothing.
        /// </summary>
        public static IEnumerable<ProductInstallation> GetProducts(string productCode, string userSid, UserContexts context)
        {
            return installedProducts.Where(p => productCode == null || String.Equals(p.ProductCode, productCode, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
