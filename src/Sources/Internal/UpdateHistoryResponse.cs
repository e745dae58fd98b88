/*
 * Carries one page of update history together with the app, channel and Rid it was requested for.
 */
namespace Dalvotec.Sources.Internal;

internal sealed record UpdateHistoryResponse(
    string AppId,
    string Channel,
    string Rid,
    UpdateHistoryItem[] Items,
    int? NextOffset);
