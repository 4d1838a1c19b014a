using System.Collections.Concurrent;

namespace LorroFen.Core.HeatBalance.Resistance;

/// <summary>
/// Кеш сопротивлений по ключу типа: рассчитывается один раз на тип,
/// не вычисляется заново для каждого вхождения. ConcurrentDictionary —
/// потокобезопасный доступ.
/// </summary>
public class ResistanceCache
{
    private readonly ConcurrentDictionary<string, ResistanceResult> _cache = new();

    /// <summary>
    /// Under concurrent calls for a new key, resolve can run more than once. Only one result is
    /// stored and returned to every caller.
    /// </summary>
    public ResistanceResult GetOrResolve(string typeKey, System.Func<ResistanceResult> resolve)
        => _cache.GetOrAdd(typeKey, _ => resolve());

    public int Count => _cache.Count;
}
