/*
 * Response envelope with a payload; MicroserviceService returns only its Data.
 */
namespace TORSATRA.Microservice.Common.Models.DTOs
{
    public class DataResponseDto<T> : ResponseDto
    {
        public T Data { get; set; }
    }
}
