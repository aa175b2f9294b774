/*
 * Holds compile-time values shared across the application: names, file names, regional domain
 * hosts, registry key paths, error codes, limits and byte sizes, with the larger sizes built by
 * multiplying the smaller ones.
 */
namespace SolraBex.Utility
{
   /// <summary>
   /// Every member is const, so its value is copied into each referencing assembly at build time.
   /// Changing one means rebuilding those assemblies, not just this one.
   /// </summary>
   public  class Constants
    {
        public const string AmazonCloudAppData = "AmazonCloudAppData";

        public const string AppCrashPrefix = "appcrash_";
        public const string AppCrashSuffix = ".dmp";
        public const string AppName = "SolraBex";
        public const string AutoUpdateTempFileName = "acd_update.tmp";
        public const bool CDSDeduplicationAvailable = false;
        public const string CDSRootNodePath = "";
        public const byte Compiled = 0x08;
        /// <summary>
        /// The COR_E_ and ERROR_DISK codes are HRESULTs kept as uint so they compare with exception
        /// HResult values after an unchecked cast; ERROR_ACCESS_DENIED is a plain Win32 code, not
        /// an HRESULT.
        /// </summary>
        public const uint COR_E_FILEINUSE = 0x80070020;
        public const uint COR_E_FILENOTFOUND = 0x80070002;
        public const uint COR_E_IO = 0x80131620;
        public const uint COR_E_PATHTOOLONG = 0x800700CE;
        public const string CoreTranslationFilePath = "SolraBex.Translations.CoreTranslations";
        public const string CrashOccurredFileName = ".crashOccurred";
        /// <summary>
        /// This is a verbatim string, so each backslash is literal. The path starts with the hive
        /// name rather than being relative to an already opened key.
        /// </summary>
        public const string DefaultBrowserHttpRoot = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
        public const string DefaultBrowserHttpsRoot = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice";
        public const string DefaultBrowserToLaunch = "IExplore.exe";
        public const string DesktopUriNamespaceFormat = "https://www.{0}/clouddrive/desktop/";
        public const string DomainAU = "amazon.com.au";
        public const string DomainBR = "amazon.com.br";
        public const string DomainCA = "amazon.ca";
        public const string DomainCN = "amazon.cn";
        public const string DomainDE = "amazon.de";
        public const string DomainES = "amazon.es";
        public const string DomainFR = "amazon.fr";
        public const string DomainGB = "amazon.co.uk";
        public const string DomainIT = "amazon.it";
        public const string DomainJP = "amazon.co.jp";
        public const string DomainUS = "amazon.com";
        public const uint ERROR_ACCESS_DENIED = 5;
        public const uint ERROR_DISK_FULL = 0x80070070;
        public const uint ERROR_HANDLE_DISK_FULL = 0x80070027;
        public const int FileUploadBatchSize = 50;
        /// <summary>
        /// Declared ulong but built from long constants; this compiles only because the constant
        /// values are positive.
        /// </summary>
        public const ulong FreeSpaceLimit = OneGigaByte;
        /// <summary>
        /// 100 * 1048576 = 104857600 bytes, declared ulong like FreeSpaceLimit.
        /// </summary>
        public const ulong FreeSpaceStopLimit = OneMegaByte *100;
        public const string ImageMimeType = "image/";
        public const string MetricName = "MetricName";
        /// <summary>
        /// 500 * 1048576 = 524288000 bytes, kept as long, unlike the ulong free-space limits.
        /// </summary>
        public const long NearQuotaThreshold = OneMegaByte * 500;
        /// <summary>
        /// 64 KiB. GZipReadToEndAsync passes it as the CopyToAsync buffer size when a cancellation
        /// token is supplied.
        /// </summary>
        public const int NetworkBufferSize = 65536;
        public const long OneByte = 1;
        /// <summary>
        /// OneKiloByte * OneMegaByte gives 1024 * 1048576 = 1073741824 bytes.
        /// </summary>
        public const long OneGigaByte = OneKiloByte * OneMegaByte;
        /// <summary>
        /// This is declared after OneGigaByte, which uses it. The order of const declarations in a
        /// class does not matter, because the compiler resolves the references.
        /// </summary>
        public const long OneKiloByte = 1024;
        /// <summary>
        /// 1024 * 1024 = 1048576 bytes.
        /// </summary>
        public const long OneMegaByte = OneKiloByte * OneKiloByte;
        /// <summary>
        /// OneKiloByte * OneGigaByte gives 1024 * 1073741824 = 1099511627776 bytes.
        /// </summary>
        public const long OneTeraByte = OneKiloByte * OneGigaByte;
        public const string OverQuotaString = "File size exceeds account allowance";
        public const string ProductName = "SolraBex";
        public const double ReducedOpacity = 0.3;
        public const string RegexAllPaths = "*";
        public const string TermsOfUseVersion = "1.0.0";
        /// <summary>
        /// A single line feed with no carriage return.
        /// </summary>
        public const char UnixNewLine = '\n';
        public const char UnixRootPath = '/';

        /// <summary>
        /// A single backslash, escaped in the char literal.
        /// </summary>
        public const char WindowsDirectorySeparatorChar = '\\';
    }
}
