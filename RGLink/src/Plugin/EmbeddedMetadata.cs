/*
 * Stores link metadata as serialized strings in a Rhino document's string table and a Grasshopper
 * document's value table. Each reader tries the schema-3 key first. Only if that fails to
 * deserialize does it try the legacy pair key, convert the result and write it back, so a read can
 * modify the document. Writers and deleters always clear the legacy key and flag the document as
 * modified, so migrated data is saved with the file. The PairRecord readers project the current
 * records back into the old one-endpoint shape.
 */
namespace RGLink.Plugin;

using Grasshopper.Kernel;
using RGLink.Core;
using Rhino;

/// <summary>Reads and writes schema-v3 metadata; legacy pair metadata is migrated before use.</summary>
public static class EmbeddedMetadata
{
    public static bool TryReadProject(RhinoDoc document, out ProjectLinkRecord? record)
    {
        // The current key wins outright, so a document holding both keys never reads the legacy
        // data.
        if (ProjectLinkRecord.TryDeserialize(document.Strings.GetValue(ProjectLinkRecord.MetadataKey), out record)) return true;
        if (!PairRecord.TryDeserialize(document.Strings.GetValue(PairRecord.MetadataKey), out var legacy)) return false;
        record = ProjectLinkRecord.FromLegacy(legacy!);
        // Writing back removes the legacy key, so later reads find the schema-3 record and do not
        // migrate again.
        WriteProject(document, record);
        RGLinkLog.Write($"Migrated legacy Rhino metadata to schema 3: {document.Path}");
        return true;
    }

    public static void WriteProject(RhinoDoc document, ProjectLinkRecord record)
    {
        document.Strings.SetString(ProjectLinkRecord.MetadataKey, record.Serialize());
        // Without this delete, stale pair data could survive next to the new record.
        document.Strings.Delete(PairRecord.MetadataKey);
        document.Modified = true;
    }

    public static void DeleteProject(RhinoDoc document)
    {
        document.Strings.Delete(ProjectLinkRecord.MetadataKey);
        document.Strings.Delete(PairRecord.MetadataKey);
        document.Modified = true;
    }

    public static bool TryReadReference(GH_Document document, out GrasshopperLinkReference? reference)
    {
        // A missing key yields string.Empty here, which must fail deserialization for the legacy
        // fallback to run.
        if (GrasshopperLinkReference.TryDeserialize(document.ValueTable.GetValue(GrasshopperLinkReference.MetadataKey, string.Empty), out reference)) return true;
        if (!PairRecord.TryDeserialize(document.ValueTable.GetValue(PairRecord.MetadataKey, string.Empty), out var legacy)) return false;
        reference = GrasshopperLinkReference.FromLegacy(legacy!);
        WriteReference(document, reference);
        RGLinkLog.Write($"Migrated legacy Grasshopper metadata to schema 3: {document.FilePath}");
        return true;
    }

    public static void WriteReference(GH_Document document, GrasshopperLinkReference reference)
    {
        document.ValueTable.SetValue(GrasshopperLinkReference.MetadataKey, reference.Serialize());
        document.ValueTable.DeleteValue(PairRecord.MetadataKey);
        document.IsModified = true;
    }

    public static void DeleteReference(GH_Document document)
    {
        document.ValueTable.DeleteValue(GrasshopperLinkReference.MetadataKey);
        document.ValueTable.DeleteValue(PairRecord.MetadataKey);
        document.IsModified = true;
    }

    /// <summary>Compatibility helpers for call sites that still represent one endpoint as PairRecord.</summary>
    public static bool TryReadRhino(RhinoDoc document, out PairRecord? record)
    {
        // A project with zero endpoints reads as unlinked. With several endpoints, only the first
        // one is exposed.
        if (!TryReadProject(document, out var project) || project!.Endpoints.Count == 0) { record = null; return false; }
        record = ToLegacy(project, project.Endpoints[0]); return true;
    }

    public static bool TryReadGrasshopper(GH_Document document, out PairRecord? record)
    {
        if (!TryReadReference(document, out var reference)) { record = null; return false; }
        // The Grasshopper path comes from the live document, not from the stored reference. An
        // unsaved document gives an empty relative path instead of calling Relative.
        var current = document.FilePath;
        record = new PairRecord(reference!.EndpointId, PairRecord.CurrentSchema, reference.RhinoPath, current, reference.RhinoRelativePath,
            string.IsNullOrWhiteSpace(current) ? string.Empty : PathResolver.Relative(reference.RhinoPath, current), reference.CreatedUtc, reference.ModifiedUtc, reference.State);
        return true;
    }

    /// <summary>
    /// Here the Rhino-side relative path is computed and the Grasshopper one is copied from the
    /// endpoint. TryReadGrasshopper does the reverse.
    /// </summary>
    private static PairRecord ToLegacy(ProjectLinkRecord project, GrasshopperEndpointRecord endpoint) =>
        new(endpoint.EndpointId, PairRecord.CurrentSchema, project.RhinoPath, endpoint.GrasshopperPath,
            PathResolver.Relative(endpoint.GrasshopperPath, project.RhinoPath), endpoint.GrasshopperRelativePath,
            endpoint.CreatedUtc, endpoint.ModifiedUtc, endpoint.State);
}
