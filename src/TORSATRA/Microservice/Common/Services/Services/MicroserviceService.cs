/*
 * Sends requests to other services and unwraps their answers. Every public overload funnels into
 * the private Send(method, url, ...), and the endpoint-key overloads first resolve the method and
 * URL through ICacheEndpointService. Send builds the HTTP message and puts the session's user id
 * into a SystemValueDto. MicroserviceHelper.SendAsync then adds the method, path and expiry and
 * encrypts the result into the System-Token header using SystemEncryptKey, SystemEncryptIV and
 * SystemTokenLifeTime. Non-success statuses throw, and the generic overloads read the body as a
 * DataResponseDto<T> and return its Data.
 */
using TORSATRA.Microservice.Common.Helpers.HttpRequestMessageHelpers;
using TORSATRA.Microservice.Common.Helpers.MicroserviceHelpers;
using TORSATRA.Microservice.Common.Helpers.SessionHelpers;
using TORSATRA.Microservice.Common.Models.DTOs;
using TORSATRA.Microservice.Common.Services.Interfaces;
using TORSATRA.Microservice.Identity.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace TORSATRA.Microservice.Common.Services.Services
{
    /// <summary>
    /// Calls other microservices with a system token carrying the session's user. A non-success
    /// answer throws; the typed calls return the data of the callee's response envelope.
    /// </summary>
    public class MicroserviceService : IMicroserviceService
    {
        private readonly ICacheEndpointService _cacheEndpointService;
        private readonly ISessionService _sessionService;
        private readonly IConfiguration _configuration;

        public MicroserviceService(ICacheEndpointService cacheEndpointService, ISessionService sessionService, IConfiguration configuration)
        {
            _cacheEndpointService = cacheEndpointService;
            _sessionService = sessionService;
            _configuration = configuration;
        }

        public async Task SendAsync(HttpMethod method, string url)
        {
            await Send(method, url, null, null);
        }

        public async Task SendAsync(HttpMethod method, string url, object data, string contentType = null)
        {
            await Send(method, url, data, contentType);
        }

        public async Task SendAsync(string endpointKey, object data, string contentType = null)
        {
            await Send(endpointKey, data, contentType);
        }

        public async Task<T> SendAsync<T>(HttpMethod method, string url)
        {
            return await ReadData<T>(await Send(method, url, null, null));
        }

        public async Task<T> SendAsync<T>(string endpointKey, object data, string contentType = null)
        {
            return await ReadData<T>(await Send(endpointKey, data, contentType));
        }

        public async Task<T> SendAsync<T>(HttpMethod method, string url, object data, string contentType = null)
        {
            return await ReadData<T>(await Send(method, url, data, contentType));
        }

        private async Task<HttpResponseMessage> Send(string endpointKey, object? data, string? contentType)
        {
            EndpointCacheDto endpoint = await _cacheEndpointService.GetEndpointByKey(endpointKey);
            // Method and URL come from the cached entry; a cached Method of "POST" becomes
            // HttpMethod.Post.
            return await Send(new HttpMethod(endpoint.Method), endpoint.Url, data, contentType);
        }

        private async Task<HttpResponseMessage> Send(HttpMethod method, string url, object? data, string? contentType)
        {
            // The content type defaults to application/json, and no incoming headers are
            // forwarded. As the helper's tests show, GET data goes into the query string rather
            // than a body.
            HttpRequestMessage requestMessage = await ProxyAdvancedExtensionHelper.CreateHttpRequestMessage(method, url, data!, contentType ?? "application/json", null!);
            // Only the user id is set here. It is null when this scope's session has read no
            // system token.
            SystemValueDto systemValue = new() { UserId = await _sessionService.UserId() };
            // int.Parse throws if SystemTokenLifeTime is missing or not a whole number, and it
            // does so before anything is sent.
            HttpResponseMessage response = await requestMessage.SendAsync(systemValue, _configuration["SystemEncryptKey"]!, _configuration["SystemEncryptIV"]!, int.Parse(_configuration["SystemTokenLifeTime"]!));
            // Throws HttpRequestException on any non-2xx status; otherwise returns the same
            // response.
            return response.EnsureSuccessStatusCode();
        }

        private static async Task<T> ReadData<T>(HttpResponseMessage response)
        {
            // A body such as {"Code":200,"Data":{"Id":1}} yields that Data as T. An envelope
            // without Data gives the default value of T.
            return JsonConvert.DeserializeObject<DataResponseDto<T>>(await response.Content.ReadAsStringAsync())!.Data;
        }
    }
}
