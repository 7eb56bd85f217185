namespace TORSATRA.Microservice.Common.Models.DTOs
{
    /// <summary>
    /// What a microservice registers with the Identity service at start: its name and address.
    /// </summary>
    public class MicroserviceInfoDto
    {
        public string Name { get; set; }
        public string Domain { get; set; }
    }
}
