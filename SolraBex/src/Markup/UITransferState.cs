namespace SolraBex.Markup
{
    /// <summary>
    /// What the main window's transfer area shows; Idle is the default.
    /// </summary>
    public enum UITransferState
    {
        Idle,
        VerifyingUsage,
        CalculatingUpload,
        Uploading,
        UploadComplete,
        UploadCancelled,
        Downloading,
        DownloadComplete,
        DownloadCancelled
    }
}
