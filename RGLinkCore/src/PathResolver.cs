/*
 * Converts between full paths and owner-relative paths, where relative paths always start from the
 * owner file's folder, and compares paths for equality.
 */
using System;
using System.IO;
namespace RGLink.Core
{
  /// <summary>Shared relative path semantics.</summary>
  public static class PathResolver
  {
    public static string Relative(string owner,string target)
    {
      // The trailing separator makes Uri treat the base as a folder; for example, owner C:\a\b.gh
      // and target C:\a\c\d.3dm give c\d.3dm.
      var basePath=Path.GetDirectoryName(Path.GetFullPath(owner)); if(!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(),StringComparison.Ordinal))basePath+=Path.DirectorySeparatorChar;
      var relative=new Uri(basePath).MakeRelativeUri(new Uri(Path.GetFullPath(target))).ToString();
      return Uri.UnescapeDataString(relative).Replace('/',Path.DirectorySeparatorChar);
    }
    public static string Resolve(string owner,string relative)=>Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(owner)),relative));
    public static bool Equal(string a,string b)=>string.Equals(Path.GetFullPath(a).TrimEnd('\\','/'),Path.GetFullPath(b).TrimEnd('\\','/'),StringComparison.OrdinalIgnoreCase);
  }
}
