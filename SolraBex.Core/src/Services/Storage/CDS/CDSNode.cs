/*
 * Holds one node as an SQLite row, built from a CDSDataItem metadata record or as a placeholder
 * that has only a path. The main constructor hands the metadata to SetInternalData, which maps the
 * kind string to CDSType, fills the path and content fields, and throws unless IsValid passes.
 * UpdateNode overwrites the fields from another node and applies the same check.
 */
using System;
using System.Linq;

using SQLite;

using SolraBex.Services.CDS;

namespace SolraBex.Services.Storage.CDS
{
    public class CDSNode
    {
        /// <summary>
        /// Shared by every instance and incremented by every constructor call, placeholder or not,
        /// so a placeholder made by the third call gets NodeId "3".
        /// </summary>
        private static long instance = 0;

        public CDSNode(CDSDataItem metadata, string path = null, bool placeholder = false)
        {
            instance++;

            // Placeholders skip metadata and validation entirely; their Type keeps its default
            // value and their path must be non-null.
            if (!placeholder) {
        	    SetInternalData (metadata, path);
            }
            else {
                NodeId = instance.ToString ();
                Platform.Diagnostics.Require.IsNotNull (path, () => path);
                Path = path;
            }

            // Set in both branches as UTC ticks; UpdateNode does not copy it, so it keeps the
            // construction time.
            TimeStamp = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// For the SQLite mapper only; the error flag turns any direct call in code into a compile
        /// error.
        /// </summary>
        [Obsolete("Do not use, this is for deserialization.", true)]
        public CDSNode() { }

        #region Serialized Properties

        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Not stored as a column. Root and Directory must have no MD5 and a Size of 0; File and
        /// Asset need an MD5 and a Size that is not negative; every type except Root needs a
        /// parent; Root's path must be empty and the others' non-empty; None always fails.
        /// </summary>
        [Ignore]
        public bool IsValid
        {
            get 
            {
                if (NodeId == null) { return false; }

                if ((Type == CDSType.Root || Type == CDSType.Directory) && MD5 != null ||
                    (Type == CDSType.Asset || Type == CDSType.File) && MD5 == null) { return false; }

                if (ModifiedDate == null) { return false; }

                if (string.IsNullOrWhiteSpace(PrimaryParent) && Type != CDSType.Root) { return false; }

                if (Path == null || 
                    (Type == CDSType.Root && Path != "") || 
                    ((Type == CDSType.Asset || Type == CDSType.Directory || Type == CDSType.File) && string.IsNullOrEmpty(Path))) { return false; }

                if ((Type == CDSType.Root || Type == CDSType.Directory) && Size != 0 ||
                    (Type == CDSType.Asset || Type == CDSType.File) && Size < 0) { return false; }

                if (Type == CDSType.None) { return false; }

                return true;
            }
        }

        public string MD5 { get; set; }

        public DateTime ModifiedDate { get; set; }

        [PrimaryKey]
        public string NodeId { get; set; }

        [Indexed]
        public string Path { get; set; }

        [Indexed]
        public string PrimaryParent { get; set; }

        public bool PulledChildren { get; set; }

        public long Size { get; set; }

        [Indexed]
        public long TimeStamp { get; set; }

        [Indexed]
        public CDSType Type { get; set; }

        #endregion Serialized Properties

        #region Public Methods

        /// <summary>
        /// Copies every stored field except PulledChildren and TimeStamp; an invalid result throws
        /// rather than returning false.
        /// </summary>
        internal bool UpdateNode (CDSNode cdsNode)
        {
            CreatedDate = cdsNode.CreatedDate;
            NodeId = cdsNode.NodeId;
            MD5 = cdsNode.MD5;
            ModifiedDate = cdsNode.ModifiedDate;
            PrimaryParent = cdsNode.PrimaryParent;
            Path = cdsNode.Path;
            Size = cdsNode.Size;
            Type = cdsNode.Type;

            bool isValid = IsValid;
            if (!isValid) {
                throw new ArgumentException("Internal data not set correctly.  Node invalid.");
            }

            return isValid;
        }

        #endregion Public Methods

        #region Private Methods

        private bool SetInternalData(CDSDataItem metadata, string path)
        {
            Platform.Diagnostics.Require.IsNotNull(metadata, () => metadata);

            CreatedDate = metadata.createdDate;
            NodeId = metadata.id;
            ModifiedDate = metadata.modifiedDate;
            // Null when there are no parents, which fails IsValid for any type except Root.
            PrimaryParent = metadata.parents.FirstOrDefault();

            if (metadata.isRoot) { Type = CDSType.Root; }
            else if (metadata.kind == "FILE") { Type = CDSType.File; }
            else if (metadata.kind == "FOLDER") { Type = CDSType.Directory; }
            else if (metadata.kind == "ASSET") { Type = CDSType.Asset; }
            else {
                // Set before throwing so the unknown kind is visible on the object.
                Type = CDSType.None;
                throw new ArgumentException("CDSDataItem is malformed regarding its 'kind' field");
            }

            if (Type == CDSType.Root) {
                Path = "";
            }
            else {
                Platform.Diagnostics.Require.IsNotNull(path, () => path);
                Path = path;
            }

            // A File or Asset without contentProperties keeps a null MD5, so the IsValid check
            // below throws.
            if (Type == CDSType.File || Type == CDSType.Asset) {
                if (metadata.contentProperties != null) {
                    MD5 = metadata.contentProperties.md5;
                    Size = metadata.contentProperties.size;
                }
            }

            bool isValid = IsValid;
            if (!isValid) {
                throw new ArgumentException("Internal data not set correctly.  Node invalid.");
            }

            return isValid;
        }

        #endregion Private Methods
    }
}
