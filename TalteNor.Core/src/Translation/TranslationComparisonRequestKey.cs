/*
 * Identifies one comparison request by owner, generation, service id and two fingerprints, and
 * record equality compares all five. The constructor is internal, and only ServiceId and
 * ConfigurationFingerprint are visible outside the assembly.
 */
namespace TalteNor.Core.Translation;

public readonly record struct TranslationComparisonRequestKey
{
    internal TranslationComparisonRequestKey(Guid owner, long generation, string serviceId,
        string configurationFingerprint, string contentFingerprint) {
        Owner = owner;
        Generation = generation;
        ServiceId = serviceId;
        ConfigurationFingerprint = configurationFingerprint;
        ContentFingerprint = contentFingerprint;
    }

    internal Guid Owner { get; }
    internal long Generation { get; }
    public string ServiceId { get; }
    public string ConfigurationFingerprint { get; }
    internal string ContentFingerprint { get; }
}
