using System;
using System.IO;

namespace SolraBex.Utility
{
    /// <summary>
    /// Plain checks and operations on local files and folders.
    /// </summary>
    public static class FileSystemUtility
    {
        public static bool DirectoryExists(string path) => Directory.Exists(path);

        public static void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public static bool FileExists(string path) => File.Exists(path);

        public static bool PathExists(string path) => File.Exists(path) || Directory.Exists(path);

        public static bool IsFile(string path) => File.Exists(path);

        public static long FileSize(string path) => new FileInfo(path).Length;

        /// <summary>The root of the cloud drive, where an upload with no folder goes.</summary>
        public static string GetRootPath() => Constants.UnixRootPath.ToString();

        /// <summary>A new empty file in the temporary folder, to download into.</summary>
        public static string GetTemporaryFileDownloadPath() => Path.GetTempFileName();

        public static Stream OpenWrite(string path) => File.Open(path, FileMode.Create, FileAccess.Write);

        public static Stream OpenRead(string path) => File.OpenRead(path);

        public static void MoveFile(string sourcePath, string destinationPath) => File.Move(sourcePath, destinationPath);

        public static void DeleteFile(string path) => File.Delete(path);

        public static DateTime GetCreatedDate(string path) => File.GetCreationTimeUtc(path);

        public static DateTime GetModifiedDate(string path) => File.GetLastWriteTimeUtc(path);

        public static void ChangeFileDateTimes(string path, DateTime created, DateTime modified)
        {
            File.SetCreationTime(path, created);
            File.SetLastWriteTime(path, modified);
        }

        /// <summary>False when the free space of the path's drive cannot be read.</summary>
        public static bool DriveFreeBytes(string path, out ulong freeBytes)
        {
            try
            {
                freeBytes = (ulong)new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
                return true;
            }
            catch (Exception)
            {
                freeBytes = 0;
                return false;
            }
        }

        /// <summary>Whether a file can be created in the folder, tried by creating and deleting one.</summary>
        public static bool HasWritePermissions(string directoryPath)
        {
            try
            {
                var probe = Path.Combine(directoryPath, Path.GetRandomFileName());
                using (File.Create(probe)) { }
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
