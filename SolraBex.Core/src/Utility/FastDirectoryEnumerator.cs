using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolraBex.Utility
{
    /// <summary>
    /// Lists the files (and, if asked, the folders) below a folder lazily, a folder before what
    /// it holds.
    /// </summary>
    public static class FastDirectoryEnumerator
    {
        public static IEnumerable<FileData> EnumerateFiles(string path, string searchPattern, SearchOption searchOption,
            bool includeHidden, bool includeDirectories)
        {
            return new DirectoryInfo(path).EnumerateFileSystemInfos(searchPattern, searchOption)
                .Where(info => (includeHidden || (info.Attributes & FileAttributes.Hidden) == 0) &&
                               (includeDirectories || (info.Attributes & FileAttributes.Directory) == 0))
                .Select(info => new FileData(info));
        }
    }

    public class FileData
    {
        public FileData(FileSystemInfo info)
        {
            Path = info.FullName;
        }

        public string Path { get; private set; }
    }
}
