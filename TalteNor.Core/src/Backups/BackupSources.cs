/*
 * Describes backup sources. A single file maps a source path to one archive path. A directory maps
 * a source folder to an archive prefix, with an optional recursion flag and extension list.
 */
namespace TalteNor.Core.Backups;

public enum BackupCategory
{
    General,
    AppData,
    Clipboard,
    Configuration,
    File,
    Rebuildable,
    New,
    Settings,
    EmojiStickers,
}

public sealed record BackupFile(BackupCategory Category, string ArchivePath, string SourcePath);

public sealed record BackupDirectory(
    BackupCategory Category,
    string ArchivePrefix,
    string SourceDirectory,
    bool Recursive = false,
    IReadOnlyList<string>? Extensions = null);
