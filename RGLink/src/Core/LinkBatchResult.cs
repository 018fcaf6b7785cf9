/*
 * Immutable outcome of a link batch: new endpoint ids plus any error messages.
 */
namespace RGLink.Core;

public sealed record LinkBatchResult(IReadOnlyList<Guid> EndpointIds, IReadOnlyList<string> Errors)
{
    public bool Succeeded => Errors.Count == 0;
    public int AddedCount => EndpointIds.Count;
}
