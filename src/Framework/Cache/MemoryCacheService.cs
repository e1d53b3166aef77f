/*
 * Implements the cache contract over IMemoryCache and stores entries with no expiration set.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;

namespace GALREVAN.Framework.Cache
{
    public class MemoryCacheService : ICacheService
    {
        private readonly IMemoryCache _memoryCache;

        public MemoryCacheService(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        public async Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory)
        {
            // A stored value whose type is not T counts as a miss.
            if (_memoryCache.TryGetValue(key, out T value))
            {
                return value;
            }
            value = await factory();
            // Null results are not stored, so a lookup that found nothing runs the factory again
            // on the next call.
            if (value != null)
            {
                _memoryCache.Set(key, value);
            }
            return value;
        }

        public void Remove(string key)
        {
            _memoryCache.Remove(key);
        }
    }
}
