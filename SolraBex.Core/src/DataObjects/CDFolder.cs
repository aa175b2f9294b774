/*
 * Models a folder in a cloud drive tree, built from a cloud path, an optional list of child items,
 * a creation date and, optionally, a parent item. The display name comes from the last path
 * segment after trailing slashes are trimmed, with a fixed label for the root. Children are copied
 * into an observable collection, while the separate file and folder lists start empty. The folder
 * reports a fixed type, a "folder" file type and a size of zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using Platform.Diagnostics;

namespace SolraBex.DataObjects
{
    public class CDFolder : CDItem
    {
        public CDFolder(String cloudPath, List<CDItem> containedItems, DateTime creationDate)
        {
            CloudPath = Require.IsNotNull(cloudPath, "cloudPath");
            Name = Path.GetFileName(CloudPath);
            CreationDate = Require.IsNotNull(creationDate, "creationDate");

            // trim any trailing '/' e.g. from folders in root directory
            String filteredCloudPath = CloudPath.TrimEnd('/');
            // For example, "/Docs/Photos/" trims to "/Docs/Photos" and gives "Photos", while "/"
            // trims to "", which gives an empty name and falls through to the root label.
            Name = Path.GetFileName(filteredCloudPath);
            if (String.IsNullOrEmpty(Name))
                Name = "My Cloud Drive";

            // These two lists start empty here and are not filled from containedItems.
            ContainedFiles = new List<CDItem>();
            ContainedFolders = new List<CDItem>();
            ContainedFilesAndFolders = new ObservableCollection<CDItem>();
            // A null list leaves the collection empty. Items are copied in order, so later changes
            // to the caller's list do not show here.
            if (containedItems != null)
                for (int i = 0; i < containedItems.Count; i++)
                    ContainedFilesAndFolders.Add(containedItems.ElementAt(i));
        }

        /// <summary>
        /// Chains to the first constructor with no children, so Parent stays null.
        /// </summary>
        public CDFolder(String cloudPath, DateTime creationDate) : this(cloudPath, null, creationDate) { }

        /// <summary>
        /// Does the same steps as the first constructor, then links the parent. A null parent
        /// leaves Parent at null.
        /// </summary>
        public CDFolder(String cloudPath, List<CDItem> containedItems, DateTime creationDate, CDItem parentFolder)
        {
            CloudPath = Require.IsNotNull(cloudPath, "cloudPath");
            Name = Path.GetFileName(CloudPath);
            CreationDate = Require.IsNotNull(creationDate, "creationDate");

            // trim any trailing '/' e.g. from folders in root directory
            String filteredCloudPath = CloudPath.TrimEnd('/');
            Name = Path.GetFileName(filteredCloudPath);
            if (String.IsNullOrEmpty(Name))
                Name = "My Cloud Drive";

            ContainedFiles = new List<CDItem>();
            ContainedFolders = new List<CDItem>();
            ContainedFilesAndFolders = new ObservableCollection<CDItem>();
            if (containedItems != null)
                for (int i = 0; i < containedItems.Count; i++)
                    ContainedFilesAndFolders.Add(containedItems.ElementAt(i));

            // set the parent if it isn't null
            if (parentFolder != null)
                Parent = parentFolder;
        }

        public String CloudPath { get; private set; }
        public IList<CDItem> ContainedFiles { get; private set; }
        public ObservableCollection<CDItem> ContainedFilesAndFolders { get; private set; }
        public IList<CDItem> ContainedFolders { get; private set; }
        public DateTime CreationDate { get; private set; }

        public String FileType { get { return "folder"; } }
        /// <summary>
        /// Settable, so it can drift from the name derived from CloudPath.
        /// </summary>
        public String Name { get; set; }
        public CDItem Parent { get; set; }
        /// <summary>
        /// Fixed at zero, not summed from the children.
        /// </summary>
        public Double Size { get { return 0.0; } }
        public CDItemType Type { get { return CDItemType.Folder; } }
    }
}
