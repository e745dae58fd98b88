/*
 * Declares two sealed positional records, immutable with value equality.
 */
namespace Dalvotec.Directory.Internal;

/// <summary>
/// Equality compares the Warnings array by reference, not by its elements.
/// </summary>
internal sealed record DirectoryOutcome(int SchemaVersion, string OperationId, string PlanSha256, string TargetVersion, string Installation, string Restart, string Error, string[] Warnings);
internal sealed record DirectoryJournal(int SchemaVersion, string PlanSha256, string Phase, DirectoryPlan Plan);
