using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using SQLite;

using SolraBex.Services.CDS;

namespace SolraBex.Services.Storage.CDS
{
    /// <summary>
    /// The local cache of cloud nodes: a SQLite table of CDSNode rows in the application's data
    /// folder, and the root node, which one caller fetches while the others wait.
    /// </summary>
    public class CDSDatabase
    {
        private readonly SQLiteConnection _db;

        private readonly object _rootLock = new object();

        private bool _rootCallerThrough;

        public CDSDatabase()
        {
            System.IO.Directory.CreateDirectory(Platform.Environment.AppDataPath);
            _db = new SQLiteConnection(System.IO.Path.Combine(Platform.Environment.AppDataPath, "cds.db"), storeDateTimeAsTicks: false);
            _db.BusyTimeout = TimeSpan.FromMinutes(1.0);
            _db.CreateTable<CDSNode>();
            RootNodeSet = new TaskCompletionSource<RequestStatus>();
        }

        public SemaphoreSlim AsyncLock { get; } = new SemaphoreSlim(1, 1);

        public CDSNode Root { get; set; }

        public TaskCompletionSource<RequestStatus> RootNodeSet { get; private set; }

        /// <summary>
        /// True for the one caller that is to fetch the root, until the next reset.
        /// </summary>
        public bool RootNodeAllowFirstCallerThrough()
        {
            lock (_rootLock)
            {
                var first = !_rootCallerThrough;
                _rootCallerThrough = true;
                return first;
            }
        }

        /// <summary>
        /// Forgets the root and lets the next caller through; returns the pending operation's task
        /// source, which the caller completes for those still waiting on it.
        /// </summary>
        public TaskCompletionSource<RequestStatus> RootNodeReset()
        {
            lock (_rootLock)
            {
                var pending = RootNodeSet;
                Root = null;
                RootNodeSet = new TaskCompletionSource<RequestStatus>();
                _rootCallerThrough = false;
                return pending;
            }
        }

        public Task<RequestStatus> RootNodeWaitUntilOperationCompletesAsync()
        {
            return RootNodeSet.Task;
        }

        /// <summary>
        /// Stores a node, replacing the row with the same node id in place, so that the order of
        /// the rows GetAll pages through stays the order they were first added in.
        /// </summary>
        public void Add(CDSNode node)
        {
            if (_db.Update(node) == 0)
            {
                _db.Insert(node);
            }
        }

        public void AddBulk(IEnumerable<CDSNode> nodes)
        {
            _db.RunInTransaction(() =>
            {
                foreach (var node in nodes)
                {
                    Add(node);
                }
            });
        }

        public void Clear()
        {
            _db.DeleteAll<CDSNode>();
        }

        public bool ContainsPath(string path)
        {
            return GetNodeFromPath(path) != null;
        }

        public bool DeleteItem(CDSNode node)
        {
            return _db.Delete<CDSNode>(node.NodeId) > 0;
        }

        public List<CDSNode> GetAll(int offset, int limit)
        {
            return _db.Query<CDSNode>("select * from CDSNode order by rowid limit ? offset ?", limit, offset);
        }

        public List<CDSNode> GetChildren(CDSNode parent)
        {
            return _db.Query<CDSNode>("select * from CDSNode where PrimaryParent = ? order by rowid", parent.NodeId);
        }

        public CDSNode GetNodeFromPath(string path)
        {
            return _db.FindWithQuery<CDSNode>("select * from CDSNode where Path = ?", path);
        }
    }
}
