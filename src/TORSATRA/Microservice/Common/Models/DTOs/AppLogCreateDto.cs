using System.Collections.Generic;

namespace TORSATRA.Microservice.Common.Models.DTOs
{
    public class AppLogCreateDto : AppLogDto
    {
        /// <summary>
        /// The list starts empty so CreateAppLog can call Add without null checks.
        /// </summary>
        public AppLogCreateDto()
        {
            AttachmentLogs = new List<AttachmentLogCreateDto>();
        }

        public string PathAndQuery { get; set; }
        public string Method { get; set; }
        public string ContentType { get; set; }
        public string Body { get; set; }
        public string FormDataString { get; set; }
        public string HeaderString { get; set; }
        public List<AttachmentLogCreateDto> AttachmentLogs { get; set; }
    }
}
