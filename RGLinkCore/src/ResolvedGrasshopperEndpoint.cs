/*
 * Endpoint path resolved for opening, with its display name and link state.
 */
using System;

namespace RGLink.Core;

public sealed record ResolvedGrasshopperEndpoint(
    Guid EndpointId,
    string ResolvedPath,
    string? DisplayName,
    PairState State);
