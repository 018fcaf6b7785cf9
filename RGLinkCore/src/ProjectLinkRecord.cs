/*
 * Holds an immutable link between one Rhino .3dm model and a list of Grasshopper definition
 * endpoints. Mutators such as AddEndpoint, LocateEndpoint and SetEndpointAutoOpen return a new
 * copy through `with` and leave this instance untouched. Paths are stored in full form, and each
 * endpoint also keeps a path relative to the model, which ResolveEndpoints and
 * GetAutoOpenEndpoints use when an owner path is given. ForRhinoSaveAs derives a separate project
 * with new ids and Inherited state. Serialize and TryDeserialize round-trip through
 * System.Text.Json, and fall back to the single-pair PairRecord format when the JSON is not a
 * valid current-schema record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RGLink.Core;

public sealed record ProjectLinkRecord(
    Guid ProjectId,
    int SchemaVersion,
    string RhinoPath,
    IReadOnlyList<GrasshopperEndpointRecord> Endpoints,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ModifiedUtc,
    PairState State)
{
    /// <summary>
    /// Stored records whose SchemaVersion is below this fail IsValid, so TryDeserialize retries
    /// them as the legacy format.
    /// </summary>
    public const int CurrentSchema = 3;
    public const string MetadataKey = "RGLink.ProjectLinkRecord";

    public static ProjectLinkRecord Create(string rhinoPath)
    {
        // Only the extension is checked, and the file need not exist; the new project starts with
        // no endpoints, state Linked, and equal created and modified times.
        ValidateRhino(rhinoPath);
        var now = DateTimeOffset.UtcNow;
        return new ProjectLinkRecord(Guid.NewGuid(), CurrentSchema, Full(rhinoPath), Array.Empty<GrasshopperEndpointRecord>(), now, now, PairState.Linked);
    }

    public ProjectLinkRecord AddEndpoint(string grasshopperPath, string? displayName = null, bool autoOpen = true)
    {
        ValidateGrasshopper(grasshopperPath);
        var full = Full(grasshopperPath);
        // The comparison uses the normalized full path, so a relative spelling of an already
        // linked file collides with the stored absolute one.
        if (Endpoints.Any(endpoint => PathResolver.Equal(endpoint.GrasshopperPath, full)))
        {
            throw new InvalidOperationException("This Grasshopper endpoint is already linked to the project.");
        }

        var now = DateTimeOffset.UtcNow;
        var endpoint = new GrasshopperEndpointRecord(
            Guid.NewGuid(),
            full,
            PathResolver.Relative(RhinoPath, full),
            string.IsNullOrWhiteSpace(displayName) ? Path.GetFileNameWithoutExtension(full) : displayName,
            autoOpen,
            PairState.Linked,
            now,
            now);
        // Append plus ToArray builds a fresh array, so the list of the original record is not
        // changed.
        return this with { Endpoints = Endpoints.Append(endpoint).ToArray(), ModifiedUtc = now };
    }

    public ProjectLinkRecord RemoveEndpoint(Guid endpointId)
    {
        // An unknown id throws KeyNotFoundException instead of returning an unchanged record.
        RequireEndpoint(endpointId);
        return this with { Endpoints = Endpoints.Where(endpoint => endpoint.EndpointId != endpointId).ToArray(), ModifiedUtc = DateTimeOffset.UtcNow };
    }

    public GrasshopperEndpointRecord GetEndpoint(Guid endpointId) => RequireEndpoint(endpointId);

    public ProjectLinkRecord MarkEndpointMissing(Guid endpointId)
    {
        var endpoint = RequireEndpoint(endpointId);
        // Only the state changes; the stored paths stay, so LocateEndpoint can later point the
        // endpoint somewhere else.
        return ReplaceEndpoint(endpoint with { State = PairState.Missing, ModifiedUtc = DateTimeOffset.UtcNow });
    }

    public ProjectLinkRecord LocateEndpoint(Guid endpointId, string grasshopperPath)
    {
        ValidateGrasshopper(grasshopperPath);
        var endpoint = RequireEndpoint(endpointId);
        var full = Full(grasshopperPath);
        // Excluding the endpoint itself lets it be located at its current path without tripping
        // the duplicate check.
        if (Endpoints.Any(other => other.EndpointId != endpointId && PathResolver.Equal(other.GrasshopperPath, full)))
        {
            throw new InvalidOperationException("This Grasshopper endpoint is already linked to the project.");
        }

        // The relative path is recomputed against RhinoPath, and the state goes back to Linked,
        // clearing a Missing mark.
        return ReplaceEndpoint(endpoint with
        {
            GrasshopperPath = full,
            GrasshopperRelativePath = PathResolver.Relative(RhinoPath, full),
            State = PairState.Linked,
            ModifiedUtc = DateTimeOffset.UtcNow
        });
    }

    public ProjectLinkRecord RelinkEndpoint(Guid endpointId, string grasshopperPath) => LocateEndpoint(endpointId, grasshopperPath);

    public ProjectLinkRecord SetEndpointAutoOpen(Guid endpointId, bool autoOpen)
    {
        var endpoint = RequireEndpoint(endpointId);
        return ReplaceEndpoint(endpoint with { AutoOpen = autoOpen, ModifiedUtc = DateTimeOffset.UtcNow });
    }

    /// <summary>
    /// Paths resolve from the relative form, so links survive moving the model and definitions
    /// together; without an owner path (an unsaved model) the stored absolute path is used.
    /// </summary>
    public IReadOnlyList<ResolvedGrasshopperEndpoint> ResolveEndpoints(string? rhinoOwnerPath)
        => Endpoints.Select(endpoint => Resolve(endpoint, rhinoOwnerPath)).ToArray();

    /// <summary>
    /// Missing or Inherited endpoints are skipped even when their AutoOpen flag is set.
    /// </summary>
    public IReadOnlyList<ResolvedGrasshopperEndpoint> GetAutoOpenEndpoints(string? rhinoOwnerPath)
        => Endpoints
            .Where(endpoint => endpoint.AutoOpen && endpoint.State == PairState.Linked)
            .Select(endpoint => Resolve(endpoint, rhinoOwnerPath))
            .ToArray();

    public ProjectLinkRecord ForRhinoSaveAs(string rhinoPath)
    {
        ValidateRhino(rhinoPath);
        var full = Full(rhinoPath);
        var now = DateTimeOffset.UtcNow;
        // The relative path is recomputed from the new model location to the unchanged absolute
        // path, so resolving from the new model still reaches the original definition files.
        var endpoints = Endpoints
            .Select(endpoint => endpoint with { EndpointId = Guid.NewGuid(), GrasshopperRelativePath = PathResolver.Relative(full, endpoint.GrasshopperPath), State = PairState.Inherited, ModifiedUtc = now })
            .ToArray();
        // A new ProjectId and Inherited state set the copy apart from the source project.
        return new ProjectLinkRecord(Guid.NewGuid(), CurrentSchema, full, endpoints, now, now, PairState.Inherited);
    }

    public GrasshopperLinkReference CreateReference(Guid endpointId)
    {
        var endpoint = RequireEndpoint(endpointId);
        // The reference gets the stored absolute paths, not paths resolved against an owner.
        return GrasshopperLinkReference.Create(ProjectId, endpoint.EndpointId, RhinoPath, endpoint.GrasshopperPath, endpoint.State);
    }

    public string Serialize() => JsonSerializer.Serialize(this);

    public static bool TryDeserialize(string json, out ProjectLinkRecord? record)
    {
        record = default;
        // Null, empty or whitespace input returns false before the serializer is called.
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var value = JsonSerializer.Deserialize<ProjectLinkRecord>(json);
            if (IsValid(value))
            {
                // The endpoints are copied into an array, so the record holds a concrete array
                // whatever collection the deserializer produced.
                record = value! with { Endpoints = value!.Endpoints.ToArray() };
                return true;
            }
            // JSON that fails IsValid is tried as a legacy PairRecord and converted; if that also
            // fails, the result is false.
            if (PairRecord.TryDeserialize(json, out var legacy)) { record = FromLegacy(legacy!); return true; }
        }
        catch
        {
            // Unreadable records are treated as absent.
        }
        return false;
    }

    public static ProjectLinkRecord FromLegacy(PairRecord legacy)
    {
        // The legacy PairId serves as both the project id and the single endpoint id, AutoOpen
        // defaults to true, and the relative path is copied as stored, not recomputed.
        var endpoint = new GrasshopperEndpointRecord(legacy.PairId, Full(legacy.GrasshopperPath), legacy.GrasshopperRelativePath, Path.GetFileNameWithoutExtension(legacy.GrasshopperPath), true, legacy.State, legacy.CreatedUtc, legacy.ModifiedUtc);
        return new ProjectLinkRecord(legacy.PairId, CurrentSchema, Full(legacy.RhinoPath), new[] { endpoint }, legacy.CreatedUtc, legacy.ModifiedUtc, legacy.State);
    }

    /// <summary>
    /// Rejects null, older schemas, an empty project id, a missing endpoint list, or any endpoint
    /// with an empty id.
    /// </summary>
    private static bool IsValid(ProjectLinkRecord? record) => record is not null && record.SchemaVersion >= CurrentSchema && record.ProjectId != Guid.Empty && record.Endpoints is not null && record.Endpoints.All(endpoint => endpoint.EndpointId != Guid.Empty);

    private GrasshopperEndpointRecord RequireEndpoint(Guid endpointId)
        => Endpoints.FirstOrDefault(endpoint => endpoint.EndpointId == endpointId) ?? throw new KeyNotFoundException($"Endpoint '{endpointId}' is not part of project '{ProjectId}'.");

    /// <summary>
    /// Display name and state are carried over as stored; nothing here checks that the resolved
    /// file exists.
    /// </summary>
    private static ResolvedGrasshopperEndpoint Resolve(GrasshopperEndpointRecord endpoint, string? rhinoOwnerPath)
        => new(endpoint.EndpointId, string.IsNullOrWhiteSpace(rhinoOwnerPath) ? endpoint.GrasshopperPath : PathResolver.Resolve(rhinoOwnerPath, endpoint.GrasshopperRelativePath), endpoint.DisplayName, endpoint.State);

    private ProjectLinkRecord ReplaceEndpoint(GrasshopperEndpointRecord replacement)
    {
        // Endpoint order is kept, and the record's ModifiedUtc is updated apart from the
        // endpoint's own timestamp.
        return this with { Endpoints = Endpoints.Select(endpoint => endpoint.EndpointId == replacement.EndpointId ? replacement : endpoint).ToArray(), ModifiedUtc = DateTimeOffset.UtcNow };
    }

    private static void ValidateRhino(string path)
    {
        // The comparison ignores case, so ".3DM" passes; a null path gives a null extension and
        // also throws.
        if (!string.Equals(Path.GetExtension(path), ".3dm", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Rhino endpoint must be .3dm", nameof(path));
    }

    private static void ValidateGrasshopper(string path)
    {
        var extension = Path.GetExtension(path);
        // Accepts .gh or .ghx in any letter case.
        if (!string.Equals(extension, ".gh", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".ghx", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Grasshopper endpoint must be .gh or .ghx", nameof(path));
    }

    /// <summary>
    /// Relative paths are made absolute against the process's current directory.
    /// </summary>
    private static string Full(string path) => Path.GetFullPath(path);
}
