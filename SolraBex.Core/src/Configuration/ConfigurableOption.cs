#region

using System;
using System.Xml.Serialization;

#endregion

namespace SolraBex.Configuration
{
    /// <summary>
    /// Flags: each composite value also includes TestOnly. For example, Remote is 1 | 2 = 3.
    /// </summary>
    [Flags]
    public enum ConfigurableOption
    {
        None = 0,
        TestOnly = 1,
        RemoteOnly = 1 << 1,
        Remote = TestOnly | RemoteOnly,
        UserOnly = 1 << 2,
        User = TestOnly | UserOnly,
        ProtectedOnly = 1 << 3,
        /// <summary>
        /// ProtectedUser is 8 | 4 | 1 = 13.
        /// </summary>
        ProtectedUser = ProtectedOnly | User,
        /// <summary>
        /// Source options: the withConfig file (Tunable) reaches every item, since every item has
        /// the TestOnly bit; the downloaded remote file (Settable) reaches only the Remote items.
        /// </summary>
        Tunable = TestOnly,
        Settable = RemoteOnly,
        /// <summary>
        /// Item option: with Settable it gives Remote, still reachable by the withConfig file.
        /// </summary>
        Optional = TestOnly,
        /// <summary>
        /// Export filter: the remotely settable items.
        /// </summary>
        Normal = RemoteOnly,
    }
}
