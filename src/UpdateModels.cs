/*
 * Only UpdateCheckStatus has explicit numbers. The other enums take their values from declaration
 * order, so reordering them changes those values.
 */
namespace Dalvotec;
public enum UpdateCheckStatus{NoRelease=0,Current=1,UpdateAvailable=2,InstalledNewer=3}
public enum UpdatePhase{None,Preparing,WaitingForExit,Applying,Restoring,Completed}
public enum UpdateProgressStage{Downloading,Verifying,Preparing,Applying}
public enum UpdateResultStatus{Started,Completed,Busy,Unchanged,Cancelled,Unsupported,Failed,Restored,NeedsRecovery}
