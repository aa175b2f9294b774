using System;
using System.IO;
using System.Reactive.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Platform;
using Platform.Utility;
using Platform.Utility.Streams;

namespace SolraBex.Utility
{
    public static class StreamExtensions
    {
        /// <summary>
        /// One listener is shared by every stream wrapped through NetworkCancellableStream.
        /// </summary>
        static readonly NetworkChangeEventListener NetworkChanges = new NetworkChangeEventListener();

        /// <summary>
        /// Wraps the source stream in a version that will cancel reads and/or writes
        /// if the network is disconnected during a download.
        /// </summary>
        /// <param name="src">The Stream to wrap.</param>
        /// <returns>A version of src that will cancel if the network is disconnected.</returns>
        public static Stream NetworkCancellableStream(this Stream src)
        {
            return new NetworkDisconnectionCancellationStream(src, NetworkChanges);

        }

        /// <summary>
        /// Nothing is copied until the result is subscribed, and each subscription runs its own
        /// copy. The copy ends when the task finishes or fails, or when the subscription is
        /// disposed.
        /// </summary>
        public static IObservable<long> NetworkCopyToObservable(this Stream src, Stream dest)
        {
            return Observable.Create<long>(
                async (obs, ct) => {
                    var inputstream = src.NetworkCancellableStream();
                    var transfer = new WriteReportingStream(dest);

                    // The subscriber receives the byte counts from the write-reporting stream as
                    // the copy writes to dest.
                    transfer.BytesWritten.Subscribe(obs);

                    // The ct token is cancelled when the subscription is disposed. 81920 is the
                    // usual default buffer size for CopyToAsync.
                    await inputstream.CopyToAsync(transfer, 81920, ct);
                });

        }
    }
}
