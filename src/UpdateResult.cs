/*
 * What a handoff reports: the status of the installation, the phase the update reached, and the
 * helper's error message when it gave one.
 */
namespace Dalvotec;

/// <summary>Outcome of committing or cancelling a prepared update.</summary>
public sealed record UpdateResult(UpdateResultStatus Status, UpdatePhase Phase, string? Message = null);
