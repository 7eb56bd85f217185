namespace TORSATRA.Microservice.Common.Models.Entities
{
    /// <summary>
    /// The base of the entities that repositories and units of work handle.
    /// </summary>
    public class BaseEntity
    {
    }
}
