/*
 * Keeps project link records in a JSON file that is read in full and, for changes, rewritten in
 * full on every call. Each public method takes the instance lock, loads the file through
 * ReadUnsafe and saves through WriteUnsafe, so both helpers assume the caller already holds the
 * lock. A missing, unreadable or wrong-schema file counts as an empty cache, and a failed write is
 * only logged.
 */
using System.Text.Json;
using RGLink.Core;

namespace RGLink.Plugin;

/// <summary>
/// Stores non-authoritative recent-project hints in
/// <c>%LOCALAPPDATA%\RGLink\pairs.json</c>.
/// </summary>
internal sealed class ProjectLinkCache
{
  /// <summary>
  /// A file whose SchemaVersion differs from this is discarded on read, so every saved document
  /// carries this value.
  /// </summary>
  private const int CurrentSchema = 1;

  private readonly string _path;
  /// <summary>
  /// The lock is per instance, so it only serialises callers that share this object.
  /// </summary>
  private readonly object _gate = new();

  internal ProjectLinkCache(string? path = null)
  {
    _path = path ?? Path.Combine(Environment.GetFolderPath(
      Environment.SpecialFolder.LocalApplicationData), "RGLink", "pairs.json");
  }

  /// <summary>
  /// Gets the cache path.
  /// </summary>
  internal string FilePath => _path;

  /// <summary>
  /// Inserts or replaces a project hint and removes entries with a conflicting Rhino path.
  /// </summary>
  internal void Upsert(ProjectLinkRecord project)
  {
    lock (_gate)
    {
      CacheDocument cache = ReadUnsafe();
      // This drops the entry with the same id and any entry with an equal non-blank Rhino path, so
      // no two entries share that path afterwards.
      _ = cache.Projects.RemoveAll(item =>
        item.ProjectId == project.ProjectId ||
        (!string.IsNullOrWhiteSpace(item.RhinoPath) &&
         PathResolver.Equal(item.RhinoPath!, project.RhinoPath!)));
      cache.Projects.Add(project);
      WriteUnsafe(cache with { UpdatedUtc = DateTimeOffset.UtcNow });
    }
  }

  /// <summary>
  /// Removes a project hint by id.
  /// </summary>
  internal void Remove(Guid projectId)
  {
    lock (_gate)
    {
      var cache = ReadUnsafe();
      // When nothing matched, the method returns early, so the file and its UpdatedUtc stay
      // unchanged.
      if (cache.Projects.RemoveAll(item => item.ProjectId == projectId) == 0) return;
      WriteUnsafe(cache with { UpdatedUtc = DateTimeOffset.UtcNow });
    }
  }

  /// <summary>
  /// Returns a cache project by id.
  /// </summary>
  internal ProjectLinkRecord? FindProject(Guid projectId)
  {
    lock (_gate) return ReadUnsafe().Projects.FirstOrDefault(item => item.ProjectId == projectId);
  }

  /// <summary>
  /// Finds the cached owner of a normalised Grasshopper definition path.
  /// </summary>
  internal ProjectLinkRecord? FindGrasshopperOwner(string grasshopperPath)
  {
    lock (_gate)
    {
      return ReadUnsafe().Projects.FirstOrDefault(project =>
        project.Endpoints.Any(endpoint =>
          PathResolver.Equal(endpoint.GrasshopperPath!, grasshopperPath)));
    }
  }

  private CacheDocument ReadUnsafe()
  {
    try
    {
      if (!File.Exists(_path)) return CacheDocument.Empty();
      CacheDocument? document = JsonSerializer.Deserialize<CacheDocument>(File.ReadAllText(_path));
      // The copy gives callers a fresh list to change before saving.
      return document?.SchemaVersion == CurrentSchema && document.Projects is not null
        ? document with { Projects = document.Projects.ToList() }
        : CacheDocument.Empty();
    }
    catch (Exception exception)
    {
      RGLinkLog.Write($"Ignoring unreadable cache '{_path}'.", exception);
      return CacheDocument.Empty();
    }
  }

  private void WriteUnsafe(CacheDocument cache)
  {
    try
    {
      Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
      // Writing to a sibling file and then moving it over the target means a reader never sees a
      // half-written cache.
      string temporaryPath = _path + ".tmp";
      File.WriteAllText(temporaryPath, JsonSerializer.Serialize(cache,
        new JsonSerializerOptions { WriteIndented = true }));
      File.Move(temporaryPath, _path, overwrite: true);
    }
    catch (Exception exception)
    {
      RGLinkLog.Write($"Could not update cache '{_path}'.", exception);
    }
  }

  private sealed record CacheDocument(int SchemaVersion, DateTimeOffset UpdatedUtc, List<ProjectLinkRecord> Projects)
  {
    internal static CacheDocument Empty() => new(CurrentSchema, DateTimeOffset.UtcNow, new());
  }
}
