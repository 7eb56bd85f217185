/*
 * Holds one logged request error. ErrorLogHelper fills the request details, while SessionId,
 * StatusCode and Message are not set by it.
 */
using System.Collections.Generic;

namespace TORSATRA.Microservice.Common.Models.DTOs
{
    public class ErrorLogDto
    {
        /// <summary>
        /// The lists are created up front so ErrorLogHelper can call Add without null checks.
        /// </summary>
        public ErrorLogDto()
        {
            Headers = new List<DictionaryLogDto>();
            FormDatas = new List<DictionaryLogDto>();
            Files = new List<AttachmentLogDto>();
        }

        public string SessionId { get; set; }
        public string PathAndQuery { get; set; }
        public string Method { get; set; }
        public string ContentType { get; set; }
        public string Body { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
        public List<DictionaryLogDto> Headers { get; set; }
        public List<DictionaryLogDto> FormDatas { get; set; }
        public List<AttachmentLogDto> Files { get; set; }
    }
}
