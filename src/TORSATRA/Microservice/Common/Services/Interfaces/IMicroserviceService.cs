/*
 * Async contract for outgoing HTTP calls, addressed either by HTTP method and URL or by an
 * endpoint key, with or without a typed result.
 */
namespace TORSATRA.Microservice.Common.Services.Interfaces
{
    public interface IMicroserviceService
    {
        Task SendAsync(HttpMethod method, string url);
        /// <summary>
        /// contentType defaults to null in every overload that sends data.
        /// </summary>
        Task SendAsync(HttpMethod method, string url, object data, string contentType = null);
        Task SendAsync(string endpointKey, object data, string contentType = null);
        Task<T> SendAsync<T>(HttpMethod method, string url);
        Task<T> SendAsync<T>(string endpointKey, object data, string contentType = null);
        Task<T> SendAsync<T>(HttpMethod method, string url, object data, string contentType = null);
    }
}
