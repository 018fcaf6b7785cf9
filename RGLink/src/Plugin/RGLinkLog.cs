using System.Runtime.CompilerServices;

namespace RGLink.Plugin;

internal static class RGLinkLog
{
  private static readonly string DirectoryPath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RGLink");

  /// <summary>
  /// Gets the path of the local diagnostic log.
  /// </summary>
  internal static string FilePath => Path.Combine(DirectoryPath, "RGLink.log");

  /// <summary>
  /// Records a diagnostic message and optional exception. This method intentionally never throws.
  /// </summary>
  internal static void Write(string message, Exception? exception = null)
  {
    try
    {
      // CreateDirectory is a no-op when the folder exists, so calling it per write also recreates
      // a folder deleted while Rhino runs.
      Directory.CreateDirectory(DirectoryPath);
      // The exception is appended via its ToString, so the stack trace lands in the log; lines
      // carry a local round-trip timestamp.
      File.AppendAllText(FilePath,
        $"[{DateTimeOffset.Now:O}] {message}{(exception is null ? string.Empty : Environment.NewLine + exception)}{Environment.NewLine}");
    }
    catch
    {
      // Diagnostics must never affect the Rhino UI thread or fail a linking operation.
    }
  }
}
