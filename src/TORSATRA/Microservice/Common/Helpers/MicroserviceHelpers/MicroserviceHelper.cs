using TORSATRA.Microservice.Common.Consts;
using TORSATRA.Microservice.Common.Helpers.EncryptHelpers;
using TORSATRA.Microservice.Identity.Models;
using Newtonsoft.Json;

namespace TORSATRA.Microservice.Common.Helpers.MicroserviceHelpers
{
    public static class MicroserviceHelper
    {
        // One client for the whole process, so sockets are reused rather than exhausted.
        private static readonly HttpClient _httpClient = new();

        /// <summary>
        /// Sends the message with a system token: the SystemValueDto, given this message's method
        /// and path and an expiry lifeTime seconds from now, encrypted with the key and IV.
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsync(this HttpRequestMessage requestMessage, SystemValueDto systemValue, string key, string iv, int lifeTime)
        {
            systemValue.Method = requestMessage.Method.Method;
            systemValue.PathAndQuery = requestMessage.RequestUri!.PathAndQuery;
            systemValue.ExpireDate = DateTime.Now.AddSeconds(lifeTime);

            string systemToken = await EncryptHelper.EncryptText(key, iv, JsonConvert.SerializeObject(systemValue));
            requestMessage.Headers.Add(BaseConst.SystemTokenHeader, systemToken);

            return await _httpClient.SendAsync(requestMessage);
        }
    }
}
