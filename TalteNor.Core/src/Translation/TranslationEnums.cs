namespace TalteNor.Core.Translation;

public enum OfflineRuntimeDownloadPhase
{
    Downloading,
    Verifying,
    Extracting,
    Ready,
}

public enum OfflineRuntimeArchiveKind
{
    Zip,
    TarGz,
}

public enum TranslationThinkingSupport
{
    Unknown,
    NotRequired,
    Disabled,
    Reduced,
    Unsupported,
    ProviderDefault,
}
