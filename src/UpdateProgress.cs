/*
 * One progress report of the update flow: which stage is running and how many bytes of how many
 * are done. The total is null when the stage cannot know it in advance.
 */
namespace Dalvotec;

/// <summary>Progress of a download, verification or preparation.</summary>
public sealed record UpdateProgress(UpdateProgressStage Stage, long Completed, long? Total);
