namespace TORSATRA.Microservice.Common.Models.DTOs
{
    /// <summary>
    /// A cached endpoint: the key callers use, and the HTTP method and URL it stands for.
    /// </summary>
    public class EndpointCacheDto
    {
        public string Key { get; set; }
        public string Method { get; set; }
        public string Url { get; set; }
    }
}
