using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Platform.Utility;

namespace Platform
{
    /// <summary>
    /// Facts about this build, the machine and the install, and the application's registry key
    /// (HKCU\DataStoreRootPath) where the data stores and the install id live.
    /// </summary>
    public static class Environment
    {
        /// <summary>
        /// The source commit of this build; names the remote settings and kill-switch files.
        /// </summary>
        public static readonly string CommitId = "local";

        public static readonly string AssemblyVersion =
            (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Environment).Assembly).GetName().Version.ToString();

        public static readonly string Build = AssemblyVersion.Split('.').Last();

        /// <summary>
        /// The product token of the User-Agent; it must hold no spaces.
        /// </summary>
        public static readonly string AgentName = "SolraBexWin";

        public static readonly string DeviceType = "SolraBexDesktop";

        public static readonly string DotNetBits = IntPtr.Size == 8 ? "64" : "32";

        public static readonly string DotNetVersion = System.Environment.Version.ToString();

        /// <summary>
        /// The OS family, used as a path segment of the download and settings addresses.
        /// </summary>
        public static readonly string OSModel = "Windows";

        public static readonly string OSVersion = System.Environment.OSVersion.VersionString;

        public static readonly string Processor =
            System.Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? System.Environment.ProcessorCount + " processors";

        public static readonly string DataStoreRootPath = @"Software\SolraBex";

        /// <summary>
        /// Joins a data store key's path and value name; RegistryUtility needs it one character long.
        /// </summary>
        public static readonly string DataStoreKeySeparator = "|";

        /// <summary>
        /// The installer's file extension, without the dot.
        /// </summary>
        public static readonly string UpdateBinaryExtension = "exe";

        /// <summary>
        /// Device names Windows reserves; no file or folder may take one as its name.
        /// </summary>
        public static readonly ReadOnlyCollection<string> InvalidFileNames = Array.AsReadOnly(
            new[] { "CON", "PRN", "AUX", "NUL" }
                .Concat(Enumerable.Range(1, 9).SelectMany(i => new[] { "COM" + i, "LPT" + i }))
                .ToArray());

        /// <summary>
        /// MAX_PATH, for a full file path.
        /// </summary>
        public static readonly int OsFilePathLimit = 260;

        /// <summary>
        /// The longest directory path Windows accepts, leaving room for an 8.3 file name.
        /// </summary>
        public static readonly int OsDirNameLimit = 248;

        private const string AppPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";
        private const string HttpUserChoiceKey = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";

        /// <summary>
        /// The folder for the application's local databases.
        /// </summary>
        public static string AppDataPath
        {
            get { return ExpandEnvironmentVariables(@"%LOCALAPPDATA%\SolraBex"); }
        }

        /// <summary>
        /// The ProgId of the user's default http handler, such as "IE.HTTP", "FirefoxURL" or
        /// "ChromeHTML"; empty when none is chosen.
        /// </summary>
        public static string DefaultHttpBrowser
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(HttpUserChoiceKey))
                {
                    return key == null ? string.Empty : key.GetValue("ProgId") as string ?? string.Empty;
                }
            }
        }

        public static bool HasIE
        {
            get { return IsInstalled("iexplore.exe"); }
        }

        public static bool HasFirefox
        {
            get { return IsInstalled("firefox.exe"); }
        }

        public static bool HasChrome
        {
            get { return IsInstalled("chrome.exe"); }
        }

        /// <summary>
        /// True once EnsureInstallId has had to create the install id in this process.
        /// </summary>
        public static bool IsFirstInstall { get; private set; }

        /// <summary>
        /// Reads the install id at dataStoreKey under HKCU\rootPath, creating and storing a new one
        /// when there is none.
        /// </summary>
        public static string EnsureInstallId(string rootPath, string dataStoreKey)
        {
            using (RegistryKey key = OpenApplicationKey(rootPath))
            {
                string installId = RegistryUtility.GetValue(key, dataStoreKey) as string;
                if (string.IsNullOrEmpty(installId))
                {
                    installId = Guid.NewGuid().ToString();
                    RegistryUtility.SetValue(key, dataStoreKey, installId);
                    IsFirstInstall = true;
                }

                return installId;
            }
        }

        /// <summary>
        /// Opens HKCU\rootPath for writing, creating it when missing.
        /// </summary>
        public static RegistryKey OpenApplicationKey(string rootPath)
        {
            return Registry.CurrentUser.CreateSubKey(rootPath);
        }

        /// <summary>
        /// Expands %NAME% variables. Where the OS is not Windows (Mono), the Windows folders that
        /// settings name are supplied and '\' becomes the directory separator.
        /// </summary>
        public static string ExpandEnvironmentVariables(string name)
        {
            string expanded = System.Environment.ExpandEnvironmentVariables(name);
            if (Path.DirectorySeparatorChar == '\\')
            {
                return expanded;
            }

            return expanded
                .Replace("%LOCALAPPDATA%", System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData))
                .Replace("%TEMP%", Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar))
                .Replace('\\', Path.DirectorySeparatorChar);
        }

        private static bool IsInstalled(string executable)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AppPathsKey + executable))
            {
                return key != null;
            }
        }
    }
}
