namespace SolraBex.Utility
{
    /// <summary>
    /// Why MessageBoxHelpers.CancelUploadDownloads asks to cancel the running transfers; it picks
    /// the prompt's wording.
    /// </summary>
    public enum CancelUploadDownloadsMsgTypes
    {
        UserCanceled,
        SignOut,
        Closing
    }
}
