/*
 * Maps undefined modes to Windows and clamps margins to 0..32.
 */
namespace TalteNor.Core;

/// <summary>Platform-neutral normalization of UI detection settings.</summary>
public static class CaptureUiDetection
{
    public static CaptureUiDetectionMode Normalize(CaptureUiDetectionMode value)
        => Enum.IsDefined(value) ? value : CaptureUiDetectionMode.Windows;

    public static int NormalizeMargin(int value) => Math.Clamp(value, 0, 32);
}
