/*
 * Fields shared by app logs; AppLogCreateDto adds the request's details.
 */
namespace TORSATRA.Microservice.Common.Models.DTOs
{
    public class AppLogDto
    {
        public string Code { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
