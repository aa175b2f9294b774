using SolraBex.Configuration;
using SolraBex.Services.Backoff;

namespace SolraBex.Services.CDS
{
    /// <summary>
    /// SolraBex configuration settings
    /// </summary>
    public static class CDSConfiguration
    {
        #region Rest Constants

        /// <summary>
        /// Header names sent with each request. The values must match exactly what the service
        /// expects.
        /// </summary>
        public const string AccessTokenHeaderName = "x-amz-access-token";
        public const string AppIdHeaderName = "x-amz-clouddrive-appid";
        /// <summary>
        /// Placeholder tokens. Each one must be written exactly as it appears in the format strings
        /// below, or substitution will leave the placeholder in the path.
        /// </summary>
        public const string CDS_child = "{child}";
        public const string CDS_ID = "{id}";
        public const string CDS_key = "{key}";
        public const string CDS_owner = "{owner}";
        public const string CDS_parent = "{parent}";
        /// <summary>
        /// Path templates relative to CDSExternalBaseUri. For example, with {id} replaced by "abc",
        /// CDSRelativeUriContentFormat gives "nodes/abc/content".
        /// </summary>
        public const string CDSRelativeUriAddRemoveChildFormat = "nodes/{parent}/children/{child}";
        public const string CDSRelativeUriChildrenFormat = "nodes/{id}/children";
        public const string CDSRelativeUriContentFormat = "nodes/{id}/content";
        public const string CDSRelativeUriNodesFormat = "nodes/{id}";
        /// <summary>
        /// {owner} comes before {key}, so a single property path has the form
        /// nodes/{id}/properties/{owner}/{key}.
        /// </summary>
        public const string CDSRelativeUriPropertiesFormat = "nodes/{id}/properties/{owner}";
        public const string CDSRelativeUriPropertyFormat = "nodes/{id}/properties/{owner}/{key}";
        /// <summary>
        /// Trash paths sit beside "nodes" at the root of the base URI and are not under a node
        /// path.
        /// </summary>
        public const string CDSRelativeUriRestoreFormat = "trash/{id}/restore";
        public const string CDSRelativeUriTrashFormat = "trash/{id}";

        #endregion

        #region Configuration

        /// <summary>
        /// Base uri for the SolraBex external service for remote operations
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<System.Uri> CDSExternalBaseUri = new Configurable<System.Uri>(() => CDSExternalBaseUri, new System.Uri("https://www.clouddrive.example/drive/v1/"));

        /// <summary>
        /// Relative uri for the Campaign Management operation
        /// </summary>
		[ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<System.Uri> CDSGetCampaignDetails = new Configurable<System.Uri>(() => CDSGetCampaignDetails, new System.Uri("account/splash", System.UriKind.Relative));

        /// <summary>
        /// Relative uri for the AccountInfo operation
        /// </summary>
		[ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<System.Uri> CDSRelativeUriAccountInfo = new Configurable<System.Uri>(() => CDSRelativeUriAccountInfo, new System.Uri("account/info", System.UriKind.Relative));

        /// <summary>
        /// Relative uri for the account benefits operation
        /// </summary>
		[ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<System.Uri> CDSRelativeUriBenefits = new Configurable<System.Uri>(() => CDSRelativeUriBenefits, new System.Uri("account/benefits", System.UriKind.Relative));

        /// <summary>
        /// Relative uri for the bulk purge operation
        /// </summary>
		[ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<System.Uri> CDSRelativeUriBulkPurge = new Configurable<System.Uri>(() => CDSRelativeUriBulkPurge, new System.Uri("bulk/nodes/purge", System.UriKind.Relative));

        /// <summary>
        /// Relative uri for the changes operation
        /// </summary>
		[ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<System.Uri> CDSRelativeUriChanges = new Configurable<System.Uri>(() => CDSRelativeUriChanges, new System.Uri("changes", System.UriKind.Relative));

        /// <summary>
        /// Relative uri for the account endpoint operation
        /// </summary>
		[ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<System.Uri> CDSRelativeUriEndpoint = new Configurable<System.Uri>(() => CDSRelativeUriEndpoint, new System.Uri("account/endpoint", System.UriKind.Relative));

        /// <summary>
        /// Relative uri for the nodes operation
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<System.Uri> CDSRelativeUriNodes = new Configurable<System.Uri>(() => CDSRelativeUriNodes, new System.Uri("nodes", System.UriKind.Relative));

        /// <summary>
        /// Relative uri for the quota operation
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<System.Uri> CDSRelativeUriQuota = new Configurable<System.Uri>(() => CDSRelativeUriQuota, new System.Uri("account/quota", System.UriKind.Relative));

        /// <summary>
        /// Relative uri for the SetupAccount operation
        /// </summary>
		[ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<System.Uri> CDSRelativeUriSetupAccount = new Configurable<System.Uri>(() => CDSRelativeUriSetupAccount, new System.Uri("account", System.UriKind.Relative));

        /// <summary>
        /// Relative uri for the trash operation
        /// </summary>
		[ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<System.Uri> CDSRelativeUriTrash = new Configurable<System.Uri>(() => CDSRelativeUriTrash, new System.Uri("trash", System.UriKind.Relative));

        /// <summary>
        /// Relative uri for the Usage operation
        /// </summary>
		[ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<System.Uri> CDSRelativeUriUsage = new Configurable<System.Uri>(() => CDSRelativeUriUsage, new System.Uri("account/usage", System.UriKind.Relative));

		#endregion
	}
}
