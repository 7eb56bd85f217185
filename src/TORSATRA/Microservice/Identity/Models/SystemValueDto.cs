/*
 * Holds a user id, an optional expiry, an HTTP method and a path-and-query.
 */
using System;

namespace TORSATRA.Microservice.Identity.Models
{
    public class SystemValueDto
    {
        public string UserId { get; set; }
        public DateTime? ExpireDate { get; set; }
        public string Method { get; set; }
        public string PathAndQuery { get; set; }
    }
}
