/*
 * Holds a user identifier as a single settable string.
 */
namespace TORSATRA.Microservice.Identity.Models
{
    public class InternalValueDto
    {
        public string UserId { get; set; }
    }
}
