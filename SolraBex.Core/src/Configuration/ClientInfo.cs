/*
 * Declares client and environment values, such as agent name, build, OS details, processor and
 * serial number, as static configurables that each default to what Platform.Environment reports.
 * The static constructor passes each Configurable a lambda naming the field it is being assigned
 * to, so the key and data-store key come from the field name and this class. AgentName,
 * DataStoreRootPath, DeviceType and OSModel carry the Remote option on the field, and the rest,
 * since the class has no attribute, fall back to TestOnly. SerialNumber defaults to InstallId,
 * which is created lazily from SerialNumber's own data-store key.
 */
using Platform;
using System;
using System.Threading;

namespace SolraBex.Configuration
{
    public static  class ClientInfo
    {
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<string> AgentName;
        public static readonly Configurable<string> AssemblyVersion;
        public static readonly Configurable<string> Build;
        public static readonly Configurable<string> CommitId;
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<string> DataStoreRootPath;
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<string> DeviceType;
        public static readonly Configurable<string> DotNetBits;
        public static readonly Configurable<string> DotNetVersion;
        /// <summary>
        /// A plain Lazy rather than a Configurable, so it has no key of its own and serves only as
        /// SerialNumber's default.
        /// </summary>
        public static readonly Lazy<string> InstallId;
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<string> OSModel;
        public static readonly Configurable<string> OSVersion;
        public static readonly Configurable<string> Processor;
        public static readonly Configurable<string> SerialNumber;
        public static readonly Configurable<string> Version;

        static ClientInfo()
        {
            // The lambda is never invoked, only read as an expression tree, so it is fine that the
            // field is still null here.
            AgentName = new Configurable<string>(() => AgentName, Platform.Environment.AgentName, /* DefaultValue */
                new string[] {
                "AgentName is used with other properties to form the UserAgent string.",
                "For details see: https://wiki.example/index.php/FraudDataGather/Device_Integration#User_Agent",
                "This is not normally changed in Prod, but rather in alpha, beta, performance, and stress testing.",
                "This way the metrics for Prod clients can be isolated." });
            AssemblyVersion = new Configurable<string>(() => AssemblyVersion, Platform.Environment.AssemblyVersion);
            Build = new Configurable<string>(() => Build, Platform.Environment.Build);
            CommitId = new Configurable<string>(() => CommitId, Platform.Environment.CommitId);
            DataStoreRootPath = new Configurable<string>(() => DataStoreRootPath, Platform.Environment.DataStoreRootPath);
            DeviceType = new Configurable<string>(() => DeviceType, Platform.Environment.DeviceType);
            DotNetBits = new Configurable<string>(() => DotNetBits, Platform.Environment.DotNetBits);
            DotNetVersion = new Configurable<string>(() => DotNetVersion, Platform.Environment.DotNetVersion);
            OSModel = new Configurable<string>(() => OSModel, Platform.Environment.OSModel);
            OSVersion = new Configurable<string>(() => OSVersion, Platform.Environment.OSVersion);
            Processor = new Configurable<string>(() => Processor, Platform.Environment.Processor);
            // Built from Platform.Environment directly, not from the AssemblyVersion and CommitId
            // configurables, so overriding those leaves Version unchanged; for example "1.2.3" and
            // "abc" give "1.2.3.abc".
            Version = new Configurable<string>(() => Version, new Lazy<string>(() => String.Format("{0}.{1}", Platform.Environment.AssemblyVersion, Platform.Environment.CommitId)));
            // ExecutionAndPublication runs EnsureInstallId at most once even under concurrent
            // reads, and the factory reads SerialNumber only when forced, which must come after
            // SerialNumber is assigned below or it would throw NullReferenceException.
            InstallId = new Lazy<string>(() => Platform.Environment.EnsureInstallId(Platform.Environment.DataStoreRootPath, SerialNumber.DataStoreKey), LazyThreadSafetyMode.ExecutionAndPublication);
            // Unless configuration supplies a value, reading SerialNumber.Value forces InstallId
            // and so creates or loads the install id.
            SerialNumber = new Configurable<string>(() => SerialNumber, InstallId);
        }
    }
}
