/*
 * Queues a single file by source path, passing its byte size to QueueItem.
 */
using Newtonsoft.Json;
using PCLStorage;
using Platform;
using Platform.Utility;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace SolraBex.UXModels.Transfer.Items
{
    public class QueueFile : QueueItem
    {
        public QueueFile(string sourcePath, long size) : base(sourcePath, size) { }

        /// <summary>
        /// Marked obsolete as an error, so any call compiled against it fails.
        /// </summary>
        [Obsolete("Don't use this directly.", true)]
        public QueueFile()
        {
        }
    }
}
