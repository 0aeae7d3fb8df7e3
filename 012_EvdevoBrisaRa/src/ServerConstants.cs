/*
 * Collects the server's fixed values in one static class: page and query parameter names, settings
 * keys, service names, remote endpoint addresses, timeouts and polling intervals, relay and
 * capture tuning numbers, installer codes, file name parts and Unix file mode bits. It has no
 * methods. Most members are compile-time constants, and the rest are statics set when the class is
 * first used. The Unix mode values at the end are built from the bit and shift constants above
 * them, so those definitions must stay consistent with each other.
 */
using System;
using System.IO;
using System.Web.Caching;
using System.Xml;
using System.Xml.Serialization;

namespace Evdevo.BrisaRa {
    /// <summary>
    /// Values declared const are copied into each referencing assembly at compile time, so changing
    /// one requires rebuilding those assemblies; the static readonly fields are read at run time
    /// instead.
    /// </summary>
    public static class ServerConstants {
        public const string GuestPageUrl = "Guest";
        public const string HostPageUrl = "Host";
        public const string AdministrationPageUrl = "Administration";
        public const string SetupWizardPageUrl = "SetupWizard";
        public const string ChangePasswordPageUrl = "ChangePassword";
        public const string SessionIDParameterName = "Session";
        public const string SessionCodeParameterName = "Code";

        public const string WebServerAddressableUriSettingsKey = "WebServerAddressableUri";
        public const string WebServerListenUriSettingsKey = "WebServerListenUri";
        public const string WebServerAlternateListenUriSettingsKey = "WebServerAlternateListenUri";
        public const string RelayListenUriSettingsKey = "RelayListenUri";
        public const string RelayAddressableUriSettingsKey = "RelayAddressableUri";
        public const string AuditLevelSettingsKey = "AuditLevel";
        public const string DatabaseMaintenancePlanSettingsKey = "DatabaseMaintenancePlan";
        public const string DefaultMailToAddressSettingsKey = "DefaultMailToAddress";

        public const string SessionManagerServiceName = "BrisaRa Session Manager";
        public const string RelayServiceName = "BrisaRa Relay";
        public const string WebServerServiceName = "BrisaRa Web Server";
        public const int WebServerInitialHandlerCount = 5;

        public const int RelayAcceptCount = 1;
        public const int RelaySyncReceiveTimeoutMilliseconds = 15000;
        public const int UserLicenseStringIdealLineLength = 50;

        public const string LicenseRevocationUrl = "http://license.remotesupport.example/LicenseRevocation.axd";
        public const string LicenseAuditUrl = "http://license.remotesupport.example/LicenseAudit.axd";
        public const string VersionCheckUrl = "http://check.remotesupport.example/VersionCheck.axd";
        public const string AccessibilityCheckUrl = "http://check.remotesupport.example/AccessibilityCheck.axd";
        public const string BrowserUrlCheckUrl = "http://check.remotesupport.example/BrowserUrlCheck.axd";
        public const string UpgradeUrl = "http://www.remotesupport.example/Upgrade";

        public const int LicenseRevocationCheckTimeoutMilliseconds = 2000;
        public const int LicenseAuditTimeoutMilliseconds = 2000;

        public const string VariableNameUserName = "USERNAME";
        public const int SmtpClientTimeoutMilliseconds = 10000;
        public const string ThemeParameterName = "Theme";
        public const int WebRequestTestTimeoutMilliseconds = 10000;

        public const string ConfigurationFileName = "web.config";
        public const string BinDirectoryName = "Bin";
        public const string ServerHeaderFormat = "BrisaRa/{0}-{1}";

        /// <summary>
        /// The value 1,000,000,000 still fits in an int, whose maximum is 2,147,483,647; measured
        /// in DateTime ticks of 100 nanoseconds it would span 100 seconds.
        /// </summary>
        public const int SessionAccessTokenTicksPerTick = 1000000000;

        public const int ServicePollMilliseconds = 1000;

        /// <summary>
        /// When passed to XmlSerializer, these pairs set the prefixes declared on the serialized
        /// root element, with xsi mapped to the standard XML Schema instance namespace.
        /// </summary>
        public static readonly System.Xml.Serialization.XmlSerializerNamespaces DefaultXmlNamespaces = new System.Xml.Serialization.XmlSerializerNamespaces(new XmlQualifiedName[] { new XmlQualifiedName(String.Empty, String.Empty), new XmlQualifiedName("xsi", "http://www.w3.org/2001/XMLSchema-instance") });
        public static readonly Version MinClickOnceVersion = new Version(2, 0);
        /// <summary>
        /// Created with DateTimeKind.Utc, so arithmetic against it is not shifted by the server's
        /// local time zone.
        /// </summary>
        public static readonly DateTime VersionDateOrigin = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// A fixed 365 days rather than a calendar year, so leap days are not counted.
        /// </summary>
        public static readonly TimeSpan LicenseVersionTimeSpan = new TimeSpan(365, 0, 0, 0);

        // Licensing
        public static readonly TimeSpan LicenseRevalidationInterval = TimeSpan.FromDays(1);

        // Caching
        public static readonly TimeSpan CheckExpirationInterval = TimeSpan.FromMinutes(2);
        public static readonly TimeSpan LicenseFileWriteTimeInterval = TimeSpan.FromSeconds(30);

        public static readonly TimeSpan SessionManagerCheckInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Cache.NoAbsoluteExpiration is DateTime.MaxValue. The ASP.NET Cache rejects an item that
        /// has both an absolute and a sliding expiration, so with this pairing an entry lasts until
        /// five minutes pass without it being read.
        /// </summary>
        public static readonly DateTime SecurityCacheAbsoluteExpiration = Cache.NoAbsoluteExpiration;
        public static readonly TimeSpan SecurityCacheSlidingExpiration = TimeSpan.FromMinutes(5);

        // Service
        public const string ServiceNamespace = "Evdevo.BrisaRa";

        // Relay
        public static readonly string[] ListenUriWildcards = new string[] { "*", "+" };

        public const int RelayWaitAfterChangeChangeMilliseconds = 250;
        public const int RelayMultiWaitBeforeChangeMilliseconds = 5000;
        public const int RelaySingleWaitBeforeChangeMilliseconds = 15000;

        // Capture
        public static string GuidFileFilter = "????????-????-????-????-????????????";
        /// <summary>
        /// 0x20000 is 131,072 (128 × 1024), which is larger than the decimal 20,000 of the ensure
        /// size below.
        /// </summary>
        public const int RelayCaptureBufferSize = 0x20000;
        public const int RelayCaptureBufferEnsureSize = 20000;
        public static readonly TimeSpan RelayCaptureMinCaptureFlushDuration = TimeSpan.FromSeconds(3);
        public const int RelayCaptureTimestampIntervalMilliseconds = 25;

        // Architecture
        public const int RelayProcessMessageChunkCount = 4;
        public const int RelayDisconnectSessionConnectionSleepMilliseconds = 1000;
        public const int RelayMaintainConnectionsSleepMilliseconds = 1000;
        public const int RelayReinstallOrUninstallDelayMilliseconds = 5000;
        public static readonly TimeSpan RelayAutoReinstallOldVersionClientWaitTime = TimeSpan.FromMinutes(1);

        // Queued
        public const int ConnectionQueuedWaitByteCount = 50000;
        public const int RelayConnectionQueuedWaitMilliseconds = 50;

        // Login Redirect
        public const string LoginReasonParameterName = "Reason";
        public const string LoginReturnUrlParameterName = "ReturnUrl";

        public const int NoConnectionColor = -0x298FE9;

        // Installer
        public const string InstallerOldUpgradeCode = "{1F85D7FE-5576-41EE-9480-E3F7F9C31B8B}";
        public const string InstallerReplaceUpgradeCode = "{20AB6B9A-CF56-446C-A5AB-99B56F58BAFF}";
        public const string InstallerReplacePackageCode = "{33A14F80-2917-4B57-9CC3-D87EC83D4180}";

        // File extensions
        public const string FileExtensionApplication = ".application";
        public const string FileExtensionZip = ".zip";
        public const string FileExtensionExe = ".exe";
        public const string FileExtensionMsi = ".msi";
        public const string FileExtensionPkg = ".pkg";
        public const string FileExtensionDeb = ".deb";
        public const string FileExtensionRpm = ".rpm";
        public const string FileExtensionSh = ".sh";
        public const string FileExtensionVbs = ".vbs";

        /// <summary>
        /// Base names without an extension, meant to be joined with the FileExtension constants;
        /// for example, ClientBaseName plus FileExtensionExe would give Evdevo.BrisaRa.Client.exe.
        /// </summary>
        public const string FileBaseName = "Evdevo.BrisaRa";
        public const string ClientInstallerBaseName = "Evdevo.BrisaRa.ClientSetup";
        public const string ClientBaseName = "Evdevo.BrisaRa.Client";
        public const string ClientBootstrapBaseName = "Evdevo.BrisaRa.ClientBootstrap";
        public const string ClientReinstallerBaseName = "Evdevo.BrisaRa.ClientReinstall";
        public const string ClientUninstallerBaseName = "Evdevo.BrisaRa.ClientUninstall";

        /// <summary>
        /// As a const, this enum value can be used where an attribute argument must be constant;
        /// MultiDomain asks the runtime to load assemblies domain-neutral so their code is shared
        /// across application domains.
        /// </summary>
        public const LoaderOptimization LoaderOptimization = LoaderOptimization.MultiDomain;

        /// <summary>
        /// Bits of one POSIX permission triad: read 4, write 2, execute 1.
        /// </summary>
        public const int UnixExecuteBit = 1;
        public const int UnixWriteBit = 2;
        public const int UnixReadBit = 4;

        /// <summary>
        /// POSIX st_mode file-type bits: 1 &lt;&lt; 14 is 0x4000 (directory), 1 &lt;&lt; 15 is
        /// 0x8000 (regular file) and 0xa &lt;&lt; 12 is 0xA000 (symbolic link). They sit above the
        /// nine permission bits, so ORing the two never collides.
        /// </summary>
        public const int UnixDirectoryBit = 1 << 14;
        public const int UnixRegularFileBit = 1 << 15;
        public const int UnixSymbolicLinkBits = 0xa << 12;

        /// <summary>
        /// Triad sums: read-write 4+2=6, execute-read-write 4+2+1=7, execute-read 4+1=5.
        /// </summary>
        public const int UnixReadBits = 4;
        public const int UnixReadWriteBits = 6;
        public const int UnixExecuteReadWriteBits = 7;
        public const int UnixExecuteReadBits = 5;

        /// <summary>
        /// Each class takes three bits, so shifting by 0, 3 and 6 makes the mode read as octal
        /// digits for others, group and owner.
        /// </summary>
        public const int UnixOthersShift = 0;
        public const int UnixGroupShift = 3;
        public const int UnixOwnersShift = 6;

        /// <summary>
        /// Worked values: 7 &lt;&lt; 6 is 448 and 7 &lt;&lt; 3 is 56, so 448+56+7 = 511, octal 777.
        /// Likewise 755 is 448+40+5 = 493 and 644 is 384+32+4 = 420.
        /// </summary>
        public const int UnixPermissions777 = 7 << UnixOwnersShift | 7 << UnixGroupShift | 7 << UnixOthersShift;
        public const int UnixPermissions755 = 7 << UnixOwnersShift | 5 << UnixGroupShift | 5 << UnixOthersShift;
        public const int UnixPermissions644 = 6 << UnixOwnersShift | 4 << UnixGroupShift | 4 << UnixOthersShift;

        /// <summary>
        /// Type bits ORed with permissions give a full mode: UnixModeFile644 is 32768+420 = 33188
        /// (octal 100644), and UnixModeDirectory755 is 16384+493 = 16877 (octal 40755).
        /// </summary>
        public const int UnixModeFile777 = UnixRegularFileBit | UnixPermissions777;
        public const int UnixModeFile755 = UnixRegularFileBit | UnixPermissions755;
        public const int UnixModeFile644 = UnixRegularFileBit | UnixPermissions644;
        public const int UnixModeDirectory777 = UnixDirectoryBit | UnixPermissions777;
        public const int UnixModeDirectory755 = UnixDirectoryBit | UnixPermissions755;
        /// <summary>
        /// 0xA000 | 511 is 40960+511 = 41471, octal 120777.
        /// </summary>
        public const int UnixModeSymlink777 = UnixSymbolicLinkBits | UnixPermissions777;
    }
}
