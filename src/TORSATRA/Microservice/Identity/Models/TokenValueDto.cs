/*
 * Holds a username, building id, role list and token type; the constructor leaves every property
 * null.
 */
using System.Collections.Generic;

namespace TORSATRA.Microservice.Identity.Models
{
    public class TokenValueDto
    {
        public string Username { get; set; }
        public string BuildingId { get; set; }
        public List<string> Roles { get; set; }
        public string TokenType { get; set; }

        public TokenValueDto()
        {
        }
    }
}
