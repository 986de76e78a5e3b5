namespace TalteNor.Core.Themes;

public enum CustomThemeValidationError
{
    None,
    InvalidId,
    InvalidName,
    InvalidAccent,
    InvalidColor,
}

public enum CustomThemeTransferFailure
{
    MissingThemes,
    InvalidTheme,
    TooManyThemes,
    UnsupportedFields,
    DuplicateId,
    ConcurrentChange,
}
