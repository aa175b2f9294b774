/*
 * Represents one upload, either a file taken from a FileUploadItem (whose cloud parent directory
 * and completion path form the remote target) or a bare remote directory. For files, Name and
 * PathLocal come from the item's source path; for directories, Name comes from the remote path and
 * PathLocal is null. GetFileStreamAsync opens the local file read-only through PCLStorage and
 * keeps the stream in the field behind FileStream; on any failure it clears that field, logs and
 * rethrows. FileItem is set only for file items, so callers should check Type first.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using SolraBex.UXModels.Transfer.Items;

using Platform.Diagnostics;

using PCLStorage;

using SolraBex.Diagnostics.Logging;
using SolraBex.Utility;

namespace SolraBex.UXModels.Transfer
{
	public class UploadItem
	{
		public UploadItem( FileUploadItem fileUploadItem )
		{
			Require.IsNotNull( fileUploadItem, () => fileUploadItem );

			// GetRemotePathFull returns an empty string, not null, when either part is missing, so
			// the null check below never rejects such an item and it keeps an empty remote path.
			string remotePath = GetRemotePathFull( fileUploadItem );

			Require.IsNotNull( remotePath, "remotePath" );

			this.FileItem = fileUploadItem;
			this.PathRemote = remotePath;
			this.Type = UploadType.File;

			_fileStream = null;
		}

		public UploadItem( string remoteDirectory )
		{
			Require.IsNotNull( remoteDirectory, () => remoteDirectory );

			// An empty directory means the root, resolved through FileSystemUtility; null is
			// rejected just above.
			if ( remoteDirectory == string.Empty )
				remoteDirectory = FileSystemUtility.GetRootPath();

			this.PathRemote = remoteDirectory;
			this.Type = UploadType.Directory;
		}

		public FileUploadItem FileItem
		{
			get;
			private set;
		}

		public Stream FileStream
		{
			get
			{
				return _fileStream;
			}
			set
			{
				_fileStream = value;
			}
		}

		public string Name
		{
			get
			{
				string name;
				// For a directory this is the last path segment: "/Photos/Trips" gives "Trips",
				// while a path ending in a separator gives an empty string that passes the null
				// check.
				if ( this.Type == UploadType.File )
					name = System.IO.Path.GetFileName( this.FileItem.Item.SourcePath );
				else
					name = System.IO.Path.GetFileName( this.PathRemote );

				Require.IsNotNull( name, "Name" );

				return name;
			}
		}

		public string PathLocal
		{
			get
			{
				string path;
				// GetFileStreamAsync reads this only for file items, so the null for directories
				// is never opened.
				if ( this.Type == UploadType.File )
					path = this.FileItem.Item.SourcePath;
				else
					path = null;

				return path;
			}
		}

		public string PathRemote
		{
			get;
			private set;
		}

		public UploadType Type
		{
			get;
			private set;
		}
        
        private Stream _fileStream;

        private static Logger _log = LogManager.GetLogger( typeof( UploadItem ) );
        private static class LogEvents
        {
            public static readonly LogEventTemplate FileAccessError = new LogEventTemplate.Builder()
            {
                Level = Level.Error,
                Name = "FileAccessError",
                Message = "Method={0}, File='{1}'"
            }.Build();

            public static LogEventTemplate GeneralException = new LogEventTemplate.Builder()
            {
                Level = Level.Error,
                Name = "GeneralException",
                Message = "Method={0}"
            }.Build();
        };

		public async Task<Stream> GetFileStreamAsync( CancellationToken? cancellationTokenNullable = null )
		{
			try
			{
				if ( this.Type == UploadType.File )
				{
					IFile file;
					// The token is passed only when one was supplied; otherwise the overload
					// without a token is used.
					if ( cancellationTokenNullable.HasValue == true )
						file = await FileSystem.Current.GetFileFromPathAsync( this.PathLocal, cancellationTokenNullable.Value );
					else
						file = await FileSystem.Current.GetFileFromPathAsync( this.PathLocal );

					if ( file != null )
					{
                        if ( cancellationTokenNullable.HasValue == true )
							_fileStream = await file.OpenAsync( PCLStorage.FileAccess.Read, cancellationTokenNullable.Value );
						else
							_fileStream = await file.OpenAsync( PCLStorage.FileAccess.Read );
					}
					else
					{
						// A missing file becomes a FileNotFoundException carrying the local path,
						// which the first handler logs and rethrows.
						_fileStream = null;
                        throw new FileNotFoundException( this.PathLocal );
					}
				}
				else
					_fileStream = null;
			}
			catch ( FileNotFoundException fnfe )
			{
				// Each handler clears the cached stream and logs before rethrowing; the general
				// handler logs only the method name, not the path.
				_fileStream = null;
				_log.Event( LogEvents.FileAccessError, fnfe, RuntimeUtility.MethodName( "GetFileStreamAsync" ), this.PathLocal );
				throw;
			}
			catch ( IOException ioe )
			{
				_fileStream = null;
				_log.Event( LogEvents.FileAccessError, ioe, RuntimeUtility.MethodName( "GetFileStreamAsync" ), this.PathLocal );
				throw;
			}
			catch ( UnauthorizedAccessException uae )
			{
				_fileStream = null;
				_log.Event( LogEvents.FileAccessError, uae, RuntimeUtility.MethodName( "GetFileStreamAsync" ), this.PathLocal );
				throw;
			}
            catch ( Exception e )
            {
				_fileStream = null;
				_log.Event( LogEvents.GeneralException, e, RuntimeUtility.MethodName( "GetFileStreamAsync" ) );
                throw;
            }

			// Directory items return null here.
			return _fileStream;
		}

		public string GetRemotePathFull( FileUploadItem item )
		{
			string fullRemotePath;
			// If CompletionPath is rooted, Path.Combine returns it alone and discards the parent
			// directory.
			if ( item.CloudDriveParentDirectory != null && item.CompletionPath != null )
				fullRemotePath = System.IO.Path.Combine( new string[2] { item.CloudDriveParentDirectory, item.CompletionPath } );
			else
				fullRemotePath = string.Empty;

			return fullRemotePath;
		}
	}
}
