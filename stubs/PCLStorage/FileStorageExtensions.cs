// Part of the PCLStorage stand-in: the IFile extensions that the log writer imports from Platform.Storage.
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PCLStorage;

namespace Platform.Storage
{
    public static class FileStorageExtensions
    {
        public static long GetSize(this IFile file) => new FileInfo(file.Path).Length;

        /// <summary>Opens the file for appending, leaving others free to read, write, rename or delete it.</summary>
        public static async Task<Stream> OpenAppendSharedAsync(this IFile file) =>
            new FileStream(file.Path, FileMode.Append, System.IO.FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);

        /// <summary>Renames within the folder, replacing a file of that name.</summary>
        public static Task ForceRenameAsync(this IFile file, string newName, CancellationToken cancellationToken) =>
            file.RenameAsync(newName, NameCollisionOption.ReplaceExisting, cancellationToken);
    }
}
