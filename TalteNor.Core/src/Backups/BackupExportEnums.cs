/*
 * Names the stages of a backup export and the kinds of failure an export can end with.
 */
namespace TalteNor.Core.Backups;

public enum BackupExportStage
{
    Preparing,
    Copying,
    Finalizing,
}

public enum BackupExportFailure
{
    InvalidPlan,
    LinkedSource,
    SourceChanged,
    RollbackConflict,
    CategoryUnavailable,
    SourceDisappeared,
    DestinationFailed,
    ArchiveInvalid,
    Cancelled,
}
