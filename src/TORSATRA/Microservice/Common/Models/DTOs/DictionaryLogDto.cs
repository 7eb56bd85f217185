/*
 * One key and value pair, each held as one string.
 */
namespace TORSATRA.Microservice.Common.Models.DTOs
{
    public class DictionaryLogDto
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
