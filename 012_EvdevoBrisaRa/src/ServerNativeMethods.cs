using System;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;

namespace Evdevo.BrisaRa
{
  /// <summary>
  /// P/Invoke declarations for Windows DNS, resource-update, security and I/O functions used by the
  /// server.
  /// </summary>
  public static class ServerNativeMethods
  {
    /// <summary>
    /// Field order and sizes follow the native DNS record header followed by MX data; reordering or
    /// resizing fields would misread memory returned by DnsQuery.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto), Serializable]
    public struct MXRecord
    {
      public IntPtr pNext;
      public String pName;
      public short wType;
      public short wDataLength;
      public int flags;
      public int dwTtl;
      public int dwReserved;
      public IntPtr pNameExchange;
      public short wPreference;
      public short Pad;
    };

    public enum EXTENDED_NAME_FORMAT
    {
        NameCanonicalEx = 9,
    }

    public enum QueryTypes
    {
        DNS_TYPE_MX = 0xf
    }

    public enum QueryOptions
    {
        DNS_QUERY_BYPASS_CACHE = 8,
    }

    /// <summary>
    /// Returns a native error code, 0 on success; a record list written to ppQueryResults must be
    /// released with DnsRecordListFree.
    /// </summary>
    [DllImport("dnsapi", CharSet = CharSet.Unicode, EntryPoint = "DnsQuery_W", SetLastError = true, ExactSpelling = true)]
    public static extern int DnsQuery([MarshalAs(UnmanagedType.VBByRefStr)]ref String pszName, QueryTypes wType, QueryOptions options, int aipServers, ref IntPtr ppQueryResults, int pReserved);

    [DllImport("dnsapi", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern void DnsRecordListFree(IntPtr pRecordList, int FreeType);

    /// <summary>
    /// Returns a handle that must be passed to EndUpdateResource, which either commits or discards
    /// all UpdateResource calls made with it.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr BeginUpdateResource(string fileName, bool deleteExistingResource);

    [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool UpdateResource(IntPtr hUpdate, string lpType, string lpName, Int16 wLanguage, Byte[] data, Int32 cbData);

    /// <summary>
    /// A predefined resource type is passed as its number in place of the type's name.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool UpdateResource(IntPtr hUpdate, IntPtr lpType, string lpName, Int16 wLanguage, Byte[] data, Int32 cbData);

    [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool EndUpdateResource(IntPtr hUpdate, bool fDiscard);

    /// <summary>
    /// The size is passed by reference: on input the buffer capacity, on output the length written
    /// or required.
    /// </summary>
    [DllImport("secur32", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern byte GetUserNameEx(int nameFormat, StringBuilder userName, ref uint userNameSize);

    /// <summary>
    /// On success the token is written to token and must be released with CloseHandle.
    /// </summary>
    [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern void CancelIo(System.Runtime.InteropServices.CriticalHandle handle);
  }
}
