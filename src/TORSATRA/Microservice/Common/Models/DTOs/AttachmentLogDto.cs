/*
 * One logged upload: FileName holds the form field's name, FileSize its byte count.
 */
namespace TORSATRA.Microservice.Common.Models.DTOs
{
    public class AttachmentLogDto
    {
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public string Extension { get; set; }
        public long FileSize { get; set; }
    }
}
