/*
 * Reasons a transfer can fail, covering quota, file and folder access, path, network and conflict
 * errors. UploadType marks whether an upload is a directory or a file.
 */
namespace SolraBex.UXModels.Transfer
{
    public enum TransferErrorState
    {
        None = 0,
        AccountOverQuota,
        FileIncomplete,
        FileInUse,
        FileNotFound,
        FilePermissionViolation,
        FilePutsAccountOverQuota,
        FolderPermissionViolation,
        IOFailure,
        InvalidPath,
        NetworkError,
        ObjectConflict,
        ObjectExists,
        OutOfStorage,
        ParentDoesNotExist,
        PathTooLong,
        SkippingiPhoto,
        UnknownError,
    }

    public enum UploadType
    {
        None,
        Directory,
        File
    }
}
