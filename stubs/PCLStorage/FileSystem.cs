// Stand-in for the PCLStorage package (not served here): FileSystem.Current, IFile, IFolder, the option
// enums and the text extensions, with only the members the program calls, over System.IO.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum FileAccess { Read, ReadAndWrite }

    /// <summary>
    /// GenerateUniqueName is missing here, unlike PCLStorage, whose CreationCollisionOption also
    /// offers it.
    /// </summary>
    public enum CreationCollisionOption { FailIfExists, ReplaceExisting, OpenIfExists }

    /// <summary>
    /// PCLStorage's GenerateUniqueName option is missing here too.
    /// </summary>
    public enum NameCollisionOption { FailIfExists, ReplaceExisting }

    public interface IFile
    {
        string Name { get; }
        string Path { get; }
        Task<Stream> OpenAsync(FileAccess fileAccess, CancellationToken cancellationToken = default(CancellationToken));
        Task DeleteAsync(CancellationToken cancellationToken = default(CancellationToken));
        Task RenameAsync(string newName, NameCollisionOption collisionOption = NameCollisionOption.FailIfExists, CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface IFolder
    {
        string Path { get; }
        Task<IList<IFile>> GetFilesAsync(CancellationToken cancellationToken = default(CancellationToken));
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default(CancellationToken));
        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default(CancellationToken));
    }

    /// <summary>The local file system. A missing file or folder is returned as null, not thrown.</summary>
    public class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        /// <summary>The user's local application data folder; a rooted name given to it stays rooted.</summary>
        public IFolder LocalStorage { get; } = new FileSystemFolder(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData));

        public async Task<IFile> GetFileFromPathAsync(string path, CancellationToken cancellationToken = default(CancellationToken)) =>
            File.Exists(path) ? new FileSystemFile(path) : null;

        public async Task<IFolder> GetFolderFromPathAsync(string path, CancellationToken cancellationToken = default(CancellationToken)) =>
            Directory.Exists(path) ? new FileSystemFolder(path) : null;
    }

    class FileSystemFile : IFile
    {
        public FileSystemFile(string path) { Path = path; }

        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; private set; }

        /// <summary>
        /// Like each member of this stub that takes a token, it runs synchronously on the caller's
        /// thread and ignores the token. PCLStorage's desktop file system first moves the work off
        /// the UI thread and throws if the token is already cancelled.
        /// </summary>
        public async Task<Stream> OpenAsync(FileAccess fileAccess, CancellationToken cancellationToken = default(CancellationToken)) =>
            fileAccess == FileAccess.Read
                ? new FileStream(Path, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)
                : new FileStream(Path, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.Read);

        public async Task DeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            if (!File.Exists(Path)) throw new FileNotFoundException("File not found", Path);
            File.Delete(Path);
        }

        public async Task RenameAsync(string newName, NameCollisionOption collisionOption = NameCollisionOption.FailIfExists, CancellationToken cancellationToken = default(CancellationToken))
        {
            var newPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), newName);
            if (collisionOption == NameCollisionOption.ReplaceExisting && File.Exists(newPath)) File.Delete(newPath);
            File.Move(Path, newPath);
            Path = newPath;
        }
    }

    class FileSystemFolder : IFolder
    {
        public FileSystemFolder(string path) { Path = path; }

        public string Path { get; }

        public async Task<IList<IFile>> GetFilesAsync(CancellationToken cancellationToken = default(CancellationToken)) =>
            Directory.GetFiles(Path).Select(path => (IFile)new FileSystemFile(path)).ToList();

        public async Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default(CancellationToken))
        {
            var path = System.IO.Path.Combine(Path, desiredName);
            var mode = option == CreationCollisionOption.ReplaceExisting ? FileMode.Create
                : option == CreationCollisionOption.OpenIfExists ? FileMode.OpenOrCreate : FileMode.CreateNew;
            using (new FileStream(path, mode, System.IO.FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { }
            return new FileSystemFile(path);
        }

        public async Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default(CancellationToken))
        {
            var path = System.IO.Path.Combine(Path, desiredName);
            if (Directory.Exists(path) && option != CreationCollisionOption.OpenIfExists)
            {
                if (option == CreationCollisionOption.FailIfExists) throw new IOException("Folder already exists: " + path);
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
            return new FileSystemFolder(path);
        }
    }

    public static class FileExtensions
    {
        public static async Task<string> ReadAllTextAsync(this IFile file)
        {
            using (var reader = new StreamReader(await file.OpenAsync(FileAccess.Read)))
                return await reader.ReadToEndAsync();
        }

        /// <summary>Replaces the file's content with the text, as UTF-8.</summary>
        public static async Task WriteAllTextAsync(this IFile file, string contents)
        {
            using (var stream = await file.OpenAsync(FileAccess.ReadAndWrite))
            {
                stream.SetLength(0);
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    await writer.WriteAsync(contents);
            }
        }
    }
}
