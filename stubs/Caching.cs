// Stand-in for Volo.Abp.Caching, which NuGet does not serve here: an in-process cache, one store
// per item type. It writes at once; considerUow is taken for the callers' sake and changes nothing.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Volo.Abp.Caching;

public interface IDistributedCache<TCacheItem> where TCacheItem : class
{
    Task<TCacheItem?> GetAsync(string key, bool considerUow = false);
    Task SetAsync(string key, TCacheItem value, bool considerUow = false);
    Task RemoveManyAsync(IEnumerable<string> keys);
}

public class InMemoryDistributedCache<TCacheItem> : IDistributedCache<TCacheItem> where TCacheItem : class
{
    private readonly ConcurrentDictionary<string, TCacheItem> _items = new();

    public Task<TCacheItem?> GetAsync(string key, bool considerUow = false)
    {
        return Task.FromResult(_items.TryGetValue(key, out var item) ? item : null);
    }

    public Task SetAsync(string key, TCacheItem value, bool considerUow = false)
    {
        _items[key] = value;
        return Task.CompletedTask;
    }

    public Task RemoveManyAsync(IEnumerable<string> keys)
    {
        foreach (var key in keys)
        {
            _items.TryRemove(key, out _);
        }
        return Task.CompletedTask;
    }
}
