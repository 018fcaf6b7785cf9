/*
 * Describes a V2 link between one Rhino .3dm file and one Grasshopper .gh or .ghx file, storing
 * both full paths, each file's path relative to the other, timestamps and a state. Every change
 * returns a new copy through `with`. Save As copies get a fresh PairId and Inherited state, while
 * re-anchoring keeps the PairId and sets Linked. Records move through JSON with Serialize and
 * TryDeserialize.
 */
using System;
using System.IO;
using System.Text.Json;
namespace RGLink.Core
{
  /// <summary>V2 stores identity and state.</summary>
  public sealed record PairRecord(Guid PairId, int SchemaVersion, string RhinoPath, string GrasshopperPath,
    string RhinoRelativePath, string GrasshopperRelativePath, DateTimeOffset CreatedUtc, DateTimeOffset ModifiedUtc,
    PairState State)
  {
    public const int CurrentSchema = 2; public const string MetadataKey = "RGLink.PairRecord";
    /// <summary>
    /// Each relative path starts from the other file's folder: RhinoRelativePath finds the Rhino
    /// file from the Grasshopper file, and GrasshopperRelativePath does the reverse.
    /// </summary>
    public static PairRecord Create(string rhino, string gh) { Validate(rhino, gh); var now = DateTimeOffset.UtcNow; return new PairRecord(Guid.NewGuid(), CurrentSchema, Full(rhino), Full(gh), PathResolver.Relative(gh, rhino), PathResolver.Relative(rhino, gh), now, now, PairState.Linked); }
    /// <summary>
    /// Only the Rhino side moves, but both relative paths are recomputed because each depends on
    /// the Rhino folder.
    /// </summary>
    public PairRecord ForRhinoSaveAs(string path)
      => this with
      {
        PairId = Guid.NewGuid(),
        RhinoPath = Full(path),
        RhinoRelativePath = PathResolver.Relative(GrasshopperPath, path),
        GrasshopperRelativePath = PathResolver.Relative(path, GrasshopperPath),
        ModifiedUtc = DateTimeOffset.UtcNow,
        State = PairState.Inherited,
      };

    public PairRecord ForGrasshopperSaveAs(string path)
      => this with
      {
        PairId = Guid.NewGuid(),
        GrasshopperPath = Full(path),
        RhinoRelativePath = PathResolver.Relative(path, RhinoPath),
        GrasshopperRelativePath = PathResolver.Relative(RhinoPath, path),
        ModifiedUtc = DateTimeOffset.UtcNow,
        State = PairState.Inherited,
      };

    /// <summary>Re-anchors the record on the given Rhino and Grasshopper documents and marks it linked.</summary>
    public PairRecord ForLocatedGrasshopper(string rhinoOwnerPath, string grasshopperPath)
    {
      // Validation runs first, so a wrong extension throws ArgumentException before any copy is
      // built.
      Validate(rhinoOwnerPath, grasshopperPath);
      var rhino = Full(rhinoOwnerPath);
      var gh = Full(grasshopperPath);
      return this with
      {
        RhinoPath = rhino,
        GrasshopperPath = gh,
        RhinoRelativePath = PathResolver.Relative(gh, rhino),
        GrasshopperRelativePath = PathResolver.Relative(rhino, gh),
        ModifiedUtc = DateTimeOffset.UtcNow,
        State = PairState.Linked,
      };
    }
    public string Serialize() => JsonSerializer.Serialize(this);
    public static bool TryDeserialize(string json, out PairRecord record) {
      // Null becomes an empty string, which fails to parse and returns false instead of throwing;
      // any schema version from 1 up with a non-empty PairId is accepted.
      try { record=JsonSerializer.Deserialize<PairRecord>(json??""); return record!=null && record.SchemaVersion>=1 && record.PairId!=Guid.Empty; }
      catch { record=null; return false; }
    }
    /// <summary>
    /// Extensions are compared without regard to case, so .3DM and .GHX pass.
    /// </summary>
    static void Validate(string rhino,string gh){ if(!string.Equals(Path.GetExtension(rhino),".3dm",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Rhino endpoint must be .3dm"); var e=Path.GetExtension(gh); if(!string.Equals(e,".gh",StringComparison.OrdinalIgnoreCase)&&!string.Equals(e,".ghx",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Grasshopper endpoint must be .gh or .ghx");}
    static string Full(string path)=>Path.GetFullPath(path);
  }
}
