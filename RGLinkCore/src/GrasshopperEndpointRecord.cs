/*
 * Immutable data for one Grasshopper definition linked to a project, with absolute and relative
 * paths.
 */
using System;

namespace RGLink.Core;

public sealed record GrasshopperEndpointRecord(
    Guid EndpointId,
    string GrasshopperPath,
    string GrasshopperRelativePath,
    string? DisplayName,
    bool AutoOpen,
    PairState State,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ModifiedUtc);
