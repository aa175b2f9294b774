/*
 * Names each service call that metrics track: AD-prefixed account and endpoint calls,
 * authentication and device registration calls, and node, property, trash, change and quota
 * operations.
 */
namespace SolraBex.Diagnostics.Metrics
{
    public enum ServiceCallName
    {
        ADCompleteFileUploadById,
        ADCreateAccount,
        ADCreateByPath,
        ADGetAccountDetails,
        ADGetDownloadUrlByPath,
        ADGetEndpointRequest,
        ADGetUploadUrlById,
        ADListByPath,
        AddChild,
        AddProperty,
        BulkPurge,
        Deregister,
        DownloadNodeContent,
        GetAccessToken,
        GetAccountInfo,
        GetAvailableBenefits,
        GetSplash,
        GetChanges,
        GetEndpoint,
        GetNode,
        GetProperty,
        GetQuota,
        GetRootNode,
        GetUsage,
        ListChildren,
        ListNodes,
        ListProperties,
        ListTrash,
        PostNode,
        PurgeNode,
        PurgeProperty,
        PutNode,
        RegisterDevice,
        RemoveChild,
        Restore,
        SetupAccount,
        Trash,
        UpdateNode,
        /// <summary>
        /// Values are implicit and counted from zero, so a name inserted above would change the
        /// number of every name after it.
        /// </summary>
        ListPropertiesForNode,
    }
}
