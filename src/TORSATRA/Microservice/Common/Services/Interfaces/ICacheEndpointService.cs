/*
 * Async contract for endpoint entries fetched by string key or as a list, with a bulk update.
 */
using TORSATRA.Microservice.Common.Models.DTOs;

namespace TORSATRA.Microservice.Common.Services.Interfaces
{
    public interface ICacheEndpointService
    {
        Task<bool> IsNullOrEmpty();
        Task<EndpointCacheDto> GetEndpointByKey(string key);
        Task UpdateEndpoints(List<EndpointCacheDto> payload);
        Task<List<EndpointCacheDto>> GetEndpoints();
    }
}
