/*
 * Transfers a single file in either direction and returns an observable of long values. One upload
 * overload also takes a conflict resolution: none, rename or overwrite.
 */
#region

using System;
using SolraBex.UXModels.Transfer.Items;

#endregion

namespace SolraBex.Services.Storage
{
    public interface StorageService
    {
        IObservable<long> DownloadFileAsync(FileDownloadItem downloadItem);
        IObservable<long> UploadFileAsync(FileUploadItem uploadItem);
        IObservable<long> UploadFileAsync(FileUploadItem uploadItem, ConflictResolution resolution);
    }

    public enum ConflictResolution
    {
        None,
        Rename,
        Overwrite
    }
}
