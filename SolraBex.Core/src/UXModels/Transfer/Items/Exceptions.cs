/*
 * Defines exceptions for transfer items: a quota failure with a caller-supplied message, and
 * IOException subclasses that build their message from a path.
 */
using System;
using System.IO;

namespace SolraBex.UXModels.Transfer.Items
{
    /// <summary>
    /// Derives from Exception rather than IOException, so a catch for IOException does not catch
    /// it.
    /// </summary>
    public class OverQuotaException : Exception
    {
        public OverQuotaException(string message) : base(message)
        {

        }
    }

    /// <summary>
    /// The message says to inform the user, while FileExistsException uses the same wording but
    /// says to skip the file.
    /// </summary>
    public class FileConflictException : IOException
    {
        public FileConflictException(string path)
            : base(String.Format("File '{0}' exists.  Inform user.", path))
        {
        }
    }
    public class FileExistsException : IOException
    {
        public FileExistsException(string path)
            : base(String.Format("File '{0}' exists.  Skip file.", path))
        {
        }
    }
    public class BadFolderException : IOException
    {
        public BadFolderException(string path)
            : base(String.Format("Parent does not exist {0}", path))
        {
        }
    }
}
