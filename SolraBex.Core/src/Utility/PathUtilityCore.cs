using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolraBex.Utility
{
public class PathUtilityCore
{
		private const string _invalidFileCharReplacement = "_";
		private const string _invalidPathCharReplacement = "_";
		private static readonly Regex _invalidPathCharRegex;

		static PathUtilityCore()
		{
			string invalidChars = new string(Path.GetInvalidFileNameChars());
			string invalidPathChars = new string(Path.GetInvalidPathChars());
			// One character class matching any invalid file-name or path character; Escape keeps
			// characters like ] and \ literal.
			string invalidRegEx = @"[" + Regex.Escape(invalidChars + invalidPathChars) + @"]";
			_invalidPathCharRegex = new Regex(invalidRegEx, RegexOptions.Compiled);
		}
		/// <summary>
		/// Convenience function to split a long path into its root path and the rest
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static string GetLongPathRoot(string path)
		{
			path = path.TrimStart();

			// check for unix
			if (path.Length > 0 && path[0]== '/')
			{
				return "/";
			}

			// check for windows
			string pattern = @"^((?i)(?s)[A-Z]):(\\)*";
			Regex rgx = new Regex(pattern, RegexOptions.Compiled);
			Match match = rgx.Match(path);
			if (match.Success)
			{
				return match.Value;
			}
			return "";
		}
		/// <summary>
		/// Takes a windows style path,  and turns it into a unix style path
		/// </summary>
		/// <returns>The fix.</returns>
		/// <param name="path">Path.</param>
		public static string PathFix(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return string.Empty;
			}

			string cleanPath = _invalidPathCharRegex.Replace(path, _invalidPathCharReplacement);
			return RemoveDrive(cleanPath);
		}

		/// <summary>
		/// Subtracts the base path from path by removing the leading substring from path, if present.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="pathBase"></param>
		/// <returns></returns>
		public static string PathSubtract(string path, string pathBase)
		{
			if (path == null || pathBase == null)
			{
				return null;
			}

			// If the path does not start with the base path, nothing to do.
			int index = path.IndexOf(pathBase, StringComparison.OrdinalIgnoreCase);
			if (index != 0)
			{
				return null;
			}

			// If start after the base path, nothing to do.
			int start = index + pathBase.Length;
			if (start >= path.Length)
			{
				return null;
			}

			// Don't leave leading path separators.
			return path.Remove(0, start).TrimStart('\\');
		}

		/// <summary>
		/// Convenience function to remove the drive from a long path
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static string RemoveDrive(string path)
		{
			string root = GetLongPathRoot(path);
			// GetLongPathRoot trims leading whitespace, so a root is cut from the trimmed path.
			return root.Length > 0 ? path.TrimStart().Substring(root.Length) : path;
		}

		public static string UnixPathFromWindowsPath(string windowsPath)
		{
			return windowsPath.Replace(@"\",@"/");
		}
	}
}
