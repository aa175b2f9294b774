/*
 * Stream decorators built on an abstract base that forwards every Stream member to an inner stream
 * and disposes that stream along with itself. Subclasses override only Write, Read or Dispose to
 * add behaviour. Two of them publish either the inner position or the byte count of each write to
 * an Rx subject. Another checks a cancellation token before each read and write. The disconnection
 * variant owns a CancellationTokenSource that a network event cancels, so the next read or write
 * fails with OperationCanceledException. Because each wrapper disposes its inner stream, disposing
 * the outermost wrapper of a chain disposes every stream below it.
 */
using System;
using System.IO;
using System.Reactive.Subjects;
using System.Threading;
using Platform.Diagnostics;

namespace Platform.Utility.Streams
{
    /// <summary>
    /// Hands every call on to the stream it wraps, and disposes that stream with itself; the
    /// streams below override only what they add.
    /// </summary>
    public abstract class WrappingStream : Stream
    {
        protected WrappingStream(Stream inner)
        {
            // Inner is assigned only here; derived classes can read it but never replace it.
            Inner = Require.IsNotNull(inner, "inner");
        }

        protected Stream Inner { get; private set; }

        public override bool CanRead { get { return Inner.CanRead; } }
        public override bool CanSeek { get { return Inner.CanSeek; } }
        public override bool CanWrite { get { return Inner.CanWrite; } }
        public override long Length { get { return Inner.Length; } }

        public override long Position
        {
            get { return Inner.Position; }
            set { Inner.Position = value; }
        }

        public override void Flush()
        {
            Inner.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Inner.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return Inner.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            Inner.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Inner.Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The inner stream is disposed only on an explicit Dispose and not from a
                // finalizer, because by then the inner stream may already have been finalized.
                Inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Reports the inner stream's position after each write, an error if a write fails, and
    /// completion when it is disposed.
    /// </summary>
    public class PositionReportingStream : WrappingStream, IObservable<long>
    {
        private readonly Subject<long> _positions = new Subject<long>();

        public PositionReportingStream(Stream inner) : base(inner)
        {
        }

        public IDisposable Subscribe(IObserver<long> observer)
        {
            return _positions.Subscribe(observer);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                base.Write(buffer, offset, count);
            }
            catch (Exception ex)
            {
                // OnError ends the subject, so subscribers get no later positions or completion
                // even if writes go on; the writer still sees the exception through the rethrow.
                _positions.OnError(ex);
                throw;
            }

            // The position is read after the write. For a stream written from position 0, two
            // writes of 100 bytes report 100 and then 200. This needs an inner stream whose
            // Position getter works.
            _positions.OnNext(Inner.Position);
        }

        protected override void Dispose(bool disposing)
        {
            // The inner stream is disposed before subscribers hear completion.
            base.Dispose(disposing);
            if (disposing)
            {
                _positions.OnCompleted();
            }
        }
    }

    /// <summary>
    /// Reports the number of bytes of each write made through it.
    /// </summary>
    public class WriteReportingStream : WrappingStream
    {
        private readonly Subject<long> _bytesWritten = new Subject<long>();

        public WriteReportingStream(Stream dest) : base(dest)
        {
        }

        public IObservable<long> BytesWritten
        {
            get { return _bytesWritten; }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
            // This reports the requested count, for example 4096, and only after the inner write
            // has returned. A write that throws reports nothing and leaves the subject open.
            _bytesWritten.OnNext(count);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                _bytesWritten.OnCompleted();
            }
        }
    }

    /// <summary>
    /// Refuses further reads and writes with OperationCanceledException once the token is
    /// cancelled.
    /// </summary>
    public class CancellableStream : WrappingStream
    {
        private readonly CancellationToken _token;

        public CancellableStream(Stream inner, CancellationToken token) : base(inner)
        {
            _token = token;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The token is checked only at the start of each call. A read already running in the
            // inner stream is not interrupted, and Flush, Seek and the other forwarded members
            // ignore the token.
            _token.ThrowIfCancellationRequested();
            return base.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _token.ThrowIfCancellationRequested();
            base.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// A CancellableStream that the network source cancels when the network disconnects.
    /// </summary>
    public class NetworkDisconnectionCancellationStream : CancellableStream
    {
        private readonly INetworkChangeEventSource _network;
        private readonly CancellationTokenSource _disconnected;

        public NetworkDisconnectionCancellationStream(Stream src, INetworkChangeEventSource network)
            : this(src, network, new CancellationTokenSource())
        {
        }

        /// <summary>
        /// The source is built in the public constructor's chained call, because the base
        /// constructor needs its token before this constructor's body can run.
        /// </summary>
        private NetworkDisconnectionCancellationStream(Stream src, INetworkChangeEventSource network, CancellationTokenSource disconnected)
            : base(src, disconnected.Token)
        {
            _disconnected = disconnected;
            _network = Require.IsNotNull(network, "network");
            _network.NetworkDisconnected += OnDisconnected;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing before disposing the source keeps a later disconnection event from
                // calling Cancel on an already disposed CancellationTokenSource.
                _network.NetworkDisconnected -= OnDisconnected;
                _disconnected.Dispose();
            }

            base.Dispose(disposing);
        }

        private void OnDisconnected(object sender, EventArgs e)
        {
            _disconnected.Cancel();
        }
    }
}
