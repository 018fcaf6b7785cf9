using System;
using System.IO;
using System.Text.Json;

namespace RGLink.Core
{
  /// <summary>
  /// Schema 3 owner-local reference. The owner stores the target Rhino document both as a full
  /// path and as a path relative to the owner.
  /// </summary>
  public sealed record GrasshopperLinkReference(
    Guid ProjectId,
    int SchemaVersion,
    string RhinoPath,
    string RhinoRelativePath,
    Guid EndpointId,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ModifiedUtc,
    PairState State)
  {
    public const int CurrentSchema = 3;
    public const string MetadataKey = "RGLink.GrasshopperLinkReference";

    public static GrasshopperLinkReference Create(
      Guid projectId,
      Guid endpointId,
      string rhinoPath,
      string grasshopperOwnerPath,
      PairState state = PairState.Linked)
    {
      // Empty identifiers are rejected because TryDeserialize treats an empty ProjectId or
      // EndpointId as an invalid record and would drop it.
      if (projectId == Guid.Empty)
        throw new ArgumentException("Project ID is required.", nameof(projectId));
      if (endpointId == Guid.Empty)
        throw new ArgumentException("Endpoint ID is required.", nameof(endpointId));

      var now = DateTimeOffset.UtcNow;
      // The absolute path is fixed once here so the relative path below and RhinoPath always
      // describe the same target.
      var full = Path.GetFullPath(rhinoPath);
      return new GrasshopperLinkReference(
        projectId,
        CurrentSchema,
        full,
        PathResolver.Relative(grasshopperOwnerPath, full),
        endpointId,
        now,
        now,
        state);
    }

    /// <summary>
    /// Grasshopper→Grasshopper Save As clones the owner-local link onto a fresh document
    /// identity. The new name is a different endpoint, so relative targets are recomputed
    /// against the new owner path and ModifiedUtc is advanced.
    /// </summary>
    public GrasshopperLinkReference ForGrasshopperSaveAs(string grasshopperOwnerPath)
      => this with
      {
        EndpointId = Guid.NewGuid(),
        RhinoRelativePath = PathResolver.Relative(grasshopperOwnerPath, RhinoPath),
        ModifiedUtc = DateTimeOffset.UtcNow,
        State = PairState.Inherited,
      };

    /// <summary>
    /// The relative path wins over RhinoPath, so a folder moved together with its Rhino file still
    /// resolves.
    /// </summary>
    public string ResolveRhinoPath(string grasshopperOwnerPath) => PathResolver.Resolve(grasshopperOwnerPath, RhinoRelativePath);

    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Accepts current records first and falls back to the legacy V2 shape; any parse exception
    /// yields false with a null reference.
    /// </summary>
    public static bool TryDeserialize(string json, out GrasshopperLinkReference reference)
    {
      reference = null;
      if (string.IsNullOrWhiteSpace(json)) return false;
      try
      {
        var direct = JsonSerializer.Deserialize<GrasshopperLinkReference>(json);
        // A record below schema 3 or without identities is not rejected outright but retried as a
        // legacy PairRecord.
        if (direct != null && direct.SchemaVersion >= CurrentSchema
          && direct.ProjectId != Guid.Empty && direct.EndpointId != Guid.Empty)
        {
          reference = direct;
          return true;
        }

        // Schema 3 JSON lacks PairId, so this branch only succeeds for older records that carry
        // one.
        if (PairRecord.TryDeserialize(json, out var legacy))
        {
          reference = FromLegacy(legacy);
          return true;
        }
      }
      catch { }
      return false;
    }

    /// <summary>
    /// One-way upgrade from legacy V1/V2 peer records. The peer identity becomes this
    /// owner's EndpointId; the paired file is intentionally ignored (it belongs to the other
    /// document). The same pair_id on multiple owners upgrades with identical EndpointId to
    /// preserve intentional shared pairing on migration.
    /// </summary>
    public static GrasshopperLinkReference FromLegacy(PairRecord legacy)
      => new(
        legacy.PairId,
        CurrentSchema,
        Path.GetFullPath(legacy.RhinoPath),
        legacy.RhinoRelativePath,
        legacy.PairId,
        legacy.CreatedUtc,
        legacy.ModifiedUtc,
        legacy.State);
  }
}
