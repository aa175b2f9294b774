/*
 * Returns the caller's member name, filled in by CallerMemberName when no argument is given.
 */
using System.Runtime.CompilerServices;

namespace SolraBex.Utility
{
    public static class RuntimeUtility
    {
        public static string MethodName([CallerMemberName]string memberName = "")
        {
            return memberName;
        }
    }
}
