/*
 * IOException subclass with default and message constructors, so catch blocks for IOException also
 * catch it.
 */
using System;

namespace SolraBex.Services.Storage
{
    public class OutOfStorageException : System.IO.IOException
    {
        public OutOfStorageException()
            : base() { }

        public OutOfStorageException(String message)
            : base(message) { }
    }
}
