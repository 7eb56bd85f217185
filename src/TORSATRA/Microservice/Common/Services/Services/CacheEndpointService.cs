/*
 * Keeps the endpoint list as one JSON string under the memory-cache key "Endpoints". Each read
 * deserializes a fresh list, so changes to a returned list reach the cache only when passed back
 * through UpdateEndpoints. The async methods complete synchronously around that property.
 */
using TORSATRA.Microservice.Common.Helpers.ValidateHelpers;
using TORSATRA.Microservice.Common.Models.DTOs;
using TORSATRA.Microservice.Common.Services.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TORSATRA.Microservice.Common.Services.Services
{
    public class CacheEndpointService : ICacheEndpointService
    {
        private readonly IMemoryCache _cache;
        public CacheEndpointService(IMemoryCache cache, IConfiguration configuration)
        {
            _cache = cache;
        }

        public List<EndpointCacheDto> Endpoints
        {
            get
            {
                List<EndpointCacheDto> result = null;

                string value = string.Empty;
                // On a cache miss the out value becomes null, and the JSON check decides whether
                // anything is deserialized.
                _cache.TryGetValue("Endpoints", out value);
                if (ValidateHelper.IsValidJson(value))
                {
                    result = JsonConvert.DeserializeObject<List<EndpointCacheDto>>(value);
                }
                return result;
            }
            set
            {
                // Stored with no expiration options, so the entry stays until overwritten or
                // evicted.
                _cache.Set("Endpoints", JsonConvert.SerializeObject(value));
            }
        }

        public async Task<bool> IsNullOrEmpty()
        {
            return await Task.FromResult(ValidateHelper.IsNullOrEmpty(Endpoints));
        }

        public async Task<EndpointCacheDto> GetEndpointByKey(string key)
        {
            return await Task.FromResult(Endpoints.Find(x => x.Key == key));
        }

        public async Task UpdateEndpoints(List<EndpointCacheDto> payload)
        {
            Endpoints = payload;
            await Task.CompletedTask;
        }
        public async Task<List<EndpointCacheDto>> GetEndpoints()
        {
            return await Task.FromResult(Endpoints);
        }
    }
}
