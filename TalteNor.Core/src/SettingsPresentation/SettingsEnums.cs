namespace TalteNor.Core.SettingsPresentation;

public enum SettingsPlatform
{
    Windows,
    MacOS,
}

public enum ToolbarFeatureCategory
{
    Annotation,
    Action,
    History,
    Unknown,
}
