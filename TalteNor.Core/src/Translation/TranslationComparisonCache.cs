/*
 * Caches results under keys built from a service, its configuration fingerprint, languages and a
 * digest of the segments, and evicts least-recently-used entries once the entry count or total
 * character weight would exceed its bounds. Callers get a key from CreateKey, then pass it to
 * TryGet, Store or Remove. Each of these checks the key against the service's configuration
 * record, so a key from another instance, an earlier generation or a replaced fingerprint neither
 * finds nor stores anything. A changed fingerprint starts a new generation and drops that
 * service's entries. One lock guards all state.
 */
using System.Linq;

namespace TalteNor.Core.Translation;

/// <summary>Bounded least-recently-used result store with exact configuration invalidation.</summary>
/// <typeparam name="T">Non-null immutable/shared ownership-safe result type.</typeparam>
public sealed class TranslationComparisonCache<T> : IDisposable
    where T : class
{
    private readonly int _maximumEntries;
    private readonly int _maximumCharacters;
    private readonly int _maximumConfigurations;
    /// <summary>
    /// Random per instance, so keys issued by a different cache instance never pass IsCurrent here.
    /// </summary>
    private readonly Guid _owner = Guid.NewGuid();
    private readonly Dictionary<string, Configuration> _configurations = new(StringComparer.Ordinal);
    private readonly Dictionary<TranslationComparisonRequestKey, LinkedListNode<Entry>> _entries = [];
    private readonly LinkedList<Entry> _lru = [];
    private readonly object _sync = new();
    /// <summary>
    /// Sum of Weight over all entries in _lru, kept in step by Store and RemoveEntry.
    /// </summary>
    private int _characters;
    /// <summary>
    /// Shared across services and never reset, so every new or changed configuration gets a
    /// generation no earlier key can carry, even after Invalidate or Clear.
    /// </summary>
    private long _generation;
    private long _access;
    private bool _disposed;

    /// <summary>Creates a bounded cache.</summary>
    public TranslationComparisonCache(int maximumEntries = 12, int maximumCharacters = 500_000)
    {
        if (maximumEntries is < 1 or > 128) throw new ArgumentOutOfRangeException(nameof(maximumEntries));
        if (maximumCharacters is < 1 or > 16_000_000) throw new ArgumentOutOfRangeException(nameof(maximumCharacters));
        _maximumEntries = maximumEntries;
        _maximumCharacters = maximumCharacters;
        // Configuration records may outnumber entries: maximumEntries 12 allows 64 tracked
        // services, while 100 allows 100.
        _maximumConfigurations = Math.Max(64, maximumEntries);
    }

    /// <summary>Creates a key and evicts all results belonging to a changed service configuration.</summary>
    /// <param name="serviceId">Non-null service identifier.</param>
    /// <param name="configurationFingerprint">Non-empty service configuration and portable model identity.</param>
    /// <param name="sourceLanguage">Normalized source language.</param>
    /// <param name="targetLanguage">Normalized target language.</param>
    /// <param name="segments">Ordered non-null text segments and markers.</param>
    /// <returns>A key scoped to the current cache lifetime and generation.</returns>
    public TranslationComparisonRequestKey CreateKey(
        string serviceId,
        string configurationFingerprint,
        string sourceLanguage,
        string targetLanguage,
        IReadOnlyList<string> segments)
    {
        ArgumentNullException.ThrowIfNull(serviceId);
        ArgumentException.ThrowIfNullOrEmpty(configurationFingerprint);
        ArgumentNullException.ThrowIfNull(sourceLanguage);
        ArgumentNullException.ThrowIfNull(targetLanguage);
        ArgumentNullException.ThrowIfNull(segments);
        // Computed outside the lock. Each field is length-prefixed, so different language or
        // segment splits of the same text give different digests.
        var digest = TranslationComparisonFingerprint.Create(
            new[] { "translation-comparison-content-v1", sourceLanguage, targetLanguage }.Concat(segments));
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_configurations.TryGetValue(serviceId, out var configuration) ||
                configuration.Fingerprint != configurationFingerprint)
            {
                RemoveServiceEntries(serviceId);
                // Only a service not yet tracked can push the count past the bound, because a
                // tracked one is overwritten below.
                if (!_configurations.ContainsKey(serviceId) && _configurations.Count >= _maximumConfigurations)
                {
                    // Drops the service with the smallest Access, the one whose key was least
                    // recently created, together with its entries.
                    var staleService = _configurations.MinBy(item => item.Value.Access).Key;
                    _configurations.Remove(staleService);
                    RemoveServiceEntries(staleService);
                }

                configuration = new Configuration(
                    configurationFingerprint,
                    ++_generation,
                    ++_access);
            }
            else
            {
                configuration = configuration with
                {
                    Access = ++_access
                };
            }

            _configurations[serviceId] = configuration;
            return new TranslationComparisonRequestKey(
                _owner,
                configuration.Generation,
                serviceId,
                configurationFingerprint,
                digest);
        }
    }

    /// <summary>Returns a current result without copying by the generic cache.</summary>
    public bool TryGet(TranslationComparisonRequestKey key, out T? result)
    {
        lock (_sync)
        {
            result = null;
            // A stale key returns false even if an equal key is stored. A hit moves the node to
            // the tail, so the head stays least recently used.
            if (!IsCurrent(key) || !_entries.TryGetValue(key, out var node)) return false;
            _lru.Remove(node);
            _lru.AddLast(node);
            result = node.Value.Value;
            return true;
        }
    }

    /// <summary>Stores a current result and evicts least-recently-used entries to satisfy all bounds.</summary>
    public bool Store(TranslationComparisonRequestKey key, T result, int characterWeight)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (characterWeight < 0) throw new ArgumentOutOfRangeException(nameof(characterWeight));
        lock (_sync)
        {
            if (!IsCurrent(key)) return false;
            // Removing any existing entry first keeps _characters correct when the same key is
            // stored again.
            RemoveEntry(key);
            var weight = Math.Max(1, characterWeight);
            // A result heavier than the whole budget is rejected instead of emptying the cache for
            // nothing.
            if (weight > _maximumCharacters) return false;
            // Each pass removes the head. An empty cache always satisfies both bounds here, so
            // First is never null. With a budget of 100 holding weights 40 then 50, storing 30
            // evicts the 40 (90+30>100), after which 50+30 fits.
            while (_entries.Count >= _maximumEntries || _characters + weight > _maximumCharacters)
            {
                RemoveEntry(_lru.First!.Value.Key);
            }

            var node = _lru.AddLast(new Entry(key, result, weight));
            _entries.Add(key, node);
            _characters += weight;
            return true;
        }
    }

    /// <summary>Synchronously revokes one exact key from regular request tracking only.</summary>
    public bool Remove(TranslationComparisonRequestKey key)
    {
        lock (_sync)
            return IsCurrent(key) && RemoveEntry(key);
    }

    /// <summary>Revokes current results for a configuration that was modified in place.</summary>
    public void Invalidate(string serviceId)
    {
        ArgumentNullException.ThrowIfNull(serviceId);
        lock (_sync)
        {
            // Removing the record makes every issued key for this service non-current. The next
            // CreateKey for it starts a new generation.
            _configurations.Remove(serviceId);
            RemoveServiceEntries(serviceId);
        }
    }

    /// <summary>Removes all current results without changing generation identities.</summary>
    public void Clear()
    {
        lock (_sync)
            ClearCore();
    }

    /// <summary>Marks the cache unusable and clears all entries.</summary>
    public void Dispose()
    {
        lock (_sync)
        {
            // Set before clearing, so any later CreateKey throws and IsCurrent fails.
            _disposed = true;
            ClearCore();
        }
    }

    /// <summary>
    /// Every condition must hold. The ServiceId null check covers a default-constructed key.
    /// </summary>
    private bool IsCurrent(TranslationComparisonRequestKey key) =>
        !_disposed &&
        key.Owner == _owner &&
        key.ServiceId is not null &&
        _configurations.TryGetValue(key.ServiceId, out var configuration) &&
        configuration.Generation == key.Generation &&
        configuration.Fingerprint == key.ConfigurationFingerprint;

    private bool RemoveEntry(TranslationComparisonRequestKey key)
    {
        if (!_entries.Remove(key, out var node)) return false;
        _lru.Remove(node);
        _characters -= node.Value.Weight;
        return true;
    }

    private void RemoveServiceEntries(string serviceId)
    {
        // ToArray snapshots the matching keys because RemoveEntry modifies the dictionary during
        // enumeration.
        foreach (var key in _entries.Keys.Where(key => key.ServiceId == serviceId).ToArray())
            RemoveEntry(key);
    }

    private void ClearCore()
    {
        _entries.Clear();
        _lru.Clear();
        // Clearing configurations also makes every issued key stale, while _generation and _access
        // keep counting, so recreated configurations never reuse a generation.
        _configurations.Clear();
        _characters = 0;
    }

    private sealed record Configuration(string Fingerprint, long Generation, long Access);
    private sealed record Entry(TranslationComparisonRequestKey Key, T Value, int Weight);
}
