/*
 * Remembers paths expected to open within 30 seconds. Consume removes the entry on its first call,
 * so a second call returns false even before expiry.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
namespace RGLink.Core
{
  /// <summary>One-shot exact paths for expected opens, with expiry.</summary>
  public sealed class SessionOpenGuard
  {
    readonly ConcurrentDictionary<string,DateTimeOffset> pending=new();
    public void Expect(string path)=>pending[Key(path)]=DateTimeOffset.UtcNow.AddSeconds(30);
    public bool Consume(string path){ if(!pending.TryRemove(Key(path),out var expires))return false; return expires>=DateTimeOffset.UtcNow; }
    static string Key(string path)=>Path.GetFullPath(path).TrimEnd('\\','/').ToUpperInvariant();
  }
}
