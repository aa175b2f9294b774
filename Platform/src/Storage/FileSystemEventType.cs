/*
 * Names the kinds of file-system change, plus an error kind.
 */
namespace Platform.Storage
{
    public enum FileSystemEventType
    {
        Creation,
        Deletion,
        Modification,
        Rename,
        Error
    }
}
