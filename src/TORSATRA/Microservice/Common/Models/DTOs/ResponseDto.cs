/*
 * Envelope fields without data: numeric code, message code, optional message text.
 */
namespace TORSATRA.Microservice.Common.Models.DTOs
{
    public class ResponseDto
    {
        public int Code { get; set; }
        public string MessageCode { get; set; }
        public string? Message { get; set; }
    }
}
