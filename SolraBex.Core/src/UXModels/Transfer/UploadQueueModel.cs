/*
 * Keeps pending file uploads in a local SQLite table and hands them back to the transfer pipeline
 * as an observable. Add derives the local parent and completion paths and inserts a row, retrying
 * while the database is locked. EnumerateDatabase pages through the rows by Id on a background
 * task and emits each one. After each page it waits until no more than 1000 emitted items remain
 * uncompleted. The stream completes once file system enumeration has stopped and FileTotal equals
 * TotalCompleted. The table is dropped and recreated at construction and on Reset, so queued rows
 * from an earlier instance are lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Threading;

using SolraBex.UXModels.Transfer.Items;

using Platform.Diagnostics;
using Platform.Utility;

using ReactiveUI;

using SQLite;

using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Utility;

namespace SolraBex.UXModels.Transfer
{
    public class UploadQueueModel : TransferQueueModel
    {
        private SQLiteConnection _db;

        private bool _enumeratingFileSystem;

        private static Logger _log = LogManager.GetLogger( typeof( UploadQueueModel ) );
        private static class LogEvents
        {
            public static LogEventTemplate DatabaseNoNodesSleep = new LogEventTemplate.Builder()
            {
                Level = Level.Debug,
                Name = "DatabaseNoNodesSleep",
                Message = "(queued: {0}) Database Enumerater Sleeping for {1} seconds"
            }.Build();

            public static LogEventTemplate DatabaseQueueSleep = new LogEventTemplate.Builder()
            {
                Level = Level.Debug,
                Name = "DatabaseQueueSleep",
                Message = "(queued: {0}) Database Enumerater Sleeping for {1} seconds"
            }.Build();
        }

        public UploadQueueModel( NetworkDetector detector ) : base( detector )
        {
            if ( FileSystemUtility.DirectoryExists( Platform.Environment.AppDataPath ) == false )
                FileSystemUtility.CreateDirectory( Platform.Environment.AppDataPath );

            // With storeDateTimeAsTicks false, sqlite-net stores DateTime columns as text; the
            // one-minute busy timeout lets calls wait out locks held by other threads.
            _db = new SQLiteConnection( System.IO.Path.Combine( Platform.Environment.AppDataPath, "uploads.db" ), storeDateTimeAsTicks: false );
        	_db.BusyTimeout = TimeSpan.FromMinutes( 1.0 );
 
            // Starts every instance with an empty table.
            Clear();
        }

        /// <summary>
        /// Closes and releases the connection when the model is garbage-collected.
        /// </summary>
        ~UploadQueueModel()
        {
            if ( _db != null )
            {
                _db.Close();
                _db.Dispose();
                _db = null;
            }
        }

        public bool EnumeratingFileSystem
        {
            get
            {
                return _enumeratingFileSystem;
            }
            set
            {
                // Raises a ReactiveUI change notification only when the value actually changes.
                this.RaiseAndSetIfChanged( ref _enumeratingFileSystem, value );
            }
        }

        public long FileTotal
        {
            get;
            set;
        }

        protected override Configurable<int> MaxTransfers
        {
            get
            {
                return Utility.Configurables.UploadMaxTransfers;
            }
        }

        public void Add( string filePath, string userSelectedPath, long fileSize )
        {
            // Both paths are derived by TransferItem from the user's selected path and the file
            // path; the row's last constructor argument is left null.
            string localParentDir = TransferItem.CalculateLocalParentDirectory( userSelectedPath );
            string completionPath = TransferItem.CalculateCompletionPath( filePath, localParentDir );

            AddToDatabaseWithRetry( new QueueFileUpload( filePath, localParentDir, completionPath, fileSize, null ) );
        }

        public void Clear()
        {
            _db.DropTable<QueueFileUpload>();
            _db.CreateTable<QueueFileUpload>();
        }

        public IObservable<QueueFileUpload> EnumerateDatabase( CancellationToken cancelToken )
        {
            return Observable.Create<QueueFileUpload>(
                async ( observer ) =>
                {
                    await Task.Run( async () =>
                    {
                        // Counts rows emitted so far and doubles as the OFFSET of the next page,
                        // so it assumes no row ahead of it is removed or reordered.
                        int startCompletedCount = 0;

                        TimeSpan uploadsSleepFull = TimeSpan.FromSeconds( 5.0 );
                        TimeSpan uploadsSleepEmpty = TimeSpan.FromSeconds( 1.0 );

                        // Wait used when a page comes back empty; it is set back to one second
                        // after every non-empty page.
                        TimeSpan sleepSpan = uploadsSleepEmpty;

                        while ( cancelToken.IsCancellationRequested == false )
                        {
                            // Keeps polling while more rows may still be added or while uploads
                            // are unfinished; for example, with FileTotal 10, TotalCompleted 10
                            // and enumeration stopped, the stream completes.
                            if ( this.EnumeratingFileSystem == true || this.FileTotal != this.TotalCompleted )
                            {
                                var queue = this.GetAll( startCompletedCount, 250 );
                                if ( queue.Count == 0 )
                                {
                                    // Logs emitted-but-uncompleted minus one, e.g. 300 emitted and
                                    // 120 completed logs 179.
                                    _log.Event( LogEvents.DatabaseNoNodesSleep, ( startCompletedCount - this.TotalCompleted - 1 ), sleepSpan.Seconds );
                                    // Cancellation during this delay ends the task with a
                                    // TaskCanceledException rather than through OnCompleted.
                                    await Task.Delay( sleepSpan, cancelToken );
                                }
                                else
                                {
                                    sleepSpan = uploadsSleepEmpty;

                                    foreach ( QueueFileUpload item in queue )
                                    {
                                        if ( cancelToken.IsCancellationRequested == true )
                                            break;

                                        startCompletedCount++;
                                        observer.OnNext( item );
                                    }

                                    // Holds off the next page: after emitting 1250 rows with none
                                    // completed, it sleeps in 5-second steps until TotalCompleted
                                    // reaches 250.
                                    while ( startCompletedCount > this.TotalCompleted + 1000 )
                                    {
                                        if ( cancelToken.IsCancellationRequested == true )
                                            break;

                                        _log.Event( LogEvents.DatabaseQueueSleep, ( startCompletedCount - this.TotalCompleted - 1 ), uploadsSleepFull.Seconds );
                                        await Task.Delay( uploadsSleepFull, cancelToken );
                                    }
                                }
                            }
                            else
                            {
                                observer.OnCompleted();
                                break;
                            }
                        }

                    } );
                }
            );
        }

        public List<QueueFileUpload> GetAll( int start, int count )
        {
            // sqlite-net turns the ordering, Skip and Take into ORDER BY, OFFSET and LIMIT in one
            // query.
            return _db.Table<QueueFileUpload>().OrderBy( x => x.Id ).Skip( start ).Take( count ).ToList();
        }

        public override void Reset()
        {
            // Clears the local state and table before the base class resets its own counters.
            this.EnumeratingFileSystem = false;
            this.FileTotal = 0;

            Clear();

            base.Reset();
        }

        private void AddToDatabaseWithRetry( object obj )
        {
            bool databaseSuccess = false;
            short retriesAttempted = 0;

            // Attempts the insert up to seven times, 500 ms apart, then rethrows the last
            // SQLiteException; any other exception escapes on the first attempt.
            do // Work around a SQLiteException bug also.  The Database could be locked from multiple threads.
            {
                try
                {
                    _db.Insert( obj );
                    databaseSuccess = true;
                }
                catch ( SQLiteException sqlException )
                {
                    if ( retriesAttempted > 5 )
                        throw sqlException;
                    else
                    {
                        ThreadUtility.Sleep( 500 );
                        retriesAttempted++;
                    }
                }

            } while ( databaseSuccess == false );
        }
    }
}
