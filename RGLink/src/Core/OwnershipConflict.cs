namespace RGLink.Core;

/// <summary>A second Rhino source cannot silently replace an existing endpoint owner.</summary>
public sealed record OwnershipConflict(
    string GrasshopperPath,
    Guid ExistingProjectId,
    string? ExistingRhinoPath,
    Guid RequestedProjectId,
    string? RequestedRhinoPath);
