/*
 * A string configurable holding a filesystem path. Environment variables in the current Value are
 * expanded on every read of ValueAsPath, and that expanded path is resolved through PCLStorage as
 * a folder or a file.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using PCLStorage;
using Platform;

namespace SolraBex.Configuration
{
    public class ConfigurablePath : Configurable<String>
    {
        /// <summary>
        /// Passes no usage lines, so Usage ends up null.
        /// </summary>
        public ConfigurablePath(Expression<Func<Configurable<string>>> member, String  defaultValue) : 
            base(member, defaultValue) { }

        public String ValueAsPath
        {
            // Reads Value, so a configuration version change is picked up before expansion.
            get{ return Platform.Environment.ExpandEnvironmentVariables(Value);}
        }
        public async Task<IFolder> AsDirectoryAsync(CancellationToken token = new CancellationToken())
        {
            return await FileSystem.Current.GetFolderFromPathAsync(ValueAsPath, token);
        }
        
        public async Task<IFile> AsFileAsync(CancellationToken token = new CancellationToken())
        {
            return await FileSystem.Current.GetFileFromPathAsync(ValueAsPath, token);
        }
   }
}
