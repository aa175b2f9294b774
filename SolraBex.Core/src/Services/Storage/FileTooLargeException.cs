/*
 * An exception type with no members beyond those of Exception.
 */
using System;

namespace SolraBex.Services.Storage
{
    public class FileTooLargeException : Exception
    {
    }
}
