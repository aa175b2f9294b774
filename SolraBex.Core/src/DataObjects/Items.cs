/*
 * Models a cloud drive entry as a file or a folder, with its path, creation date, file type, name,
 * size and a settable parent.
 */
#region

using System;

#endregion

namespace SolraBex.DataObjects
{
    public enum CDItemType
    {
        File,
        Folder,
    }

    public interface CDItem
    {
        string CloudPath { get; }
        DateTime CreationDate { get; }
        string FileType { get; }
        string Name { get; }
        CDItem Parent { get; set; }
        double Size { get; }
        CDItemType Type { get; }
    }
}
