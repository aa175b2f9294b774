/*
 * Holds a cloud file's path, size and creation date, and derives its name and extension from the
 * path.
 */
using System;
using System.Linq;
using Platform.Diagnostics;
using System.IO;

namespace SolraBex.DataObjects
{
    public class CDFile : CDItem
    {

        public CDFile(string cloudPath, UInt64 fileSize, DateTime creationDate)
        {
            CloudPath = Require.IsNotNull(cloudPath, "cloudPath");
            Name = Path.GetFileName(CloudPath);
            FileSize = fileSize;
            CreationDate = Require.IsNotNull(creationDate, "creationDate");
        }

        public string CloudPath { get; private set; }

        public DateTime CreationDate { get; private set; }

        public UInt64 FileSize { get; private set; }

        public string FileType
        {
            get
            {
                // Skips the first two characters, then takes the last '/' segment and the text
                // after its last '.'. For example, "xx/docs/a.tar.gz" gives "gz", and a name with
                // no dot returns the whole name. CloudPath needs at least two characters, or
                // Substring throws.
                string relativeCloudPath = CloudPath.Substring(2);
                string[] pathParts = relativeCloudPath.Split('/');
                string fileName = pathParts[pathParts.Count() - 1];
                string[] fileNameParts = fileName.Split('.');
                return fileNameParts[fileNameParts.Count() - 1];
            }
        }

        public string Name { get; private set; }

        public CDItem Parent { get; set; }

        public double Size
        {
            get 
            {
                return 0;
            }
        }

        public CDItemType Type
        {
            get { return CDItemType.File; }
        }
    }
}
