/*
 * Adds nothing to AttachmentLogDto; CreateAppLog fills one per non-empty upload.
 */
namespace TORSATRA.Microservice.Common.Models.DTOs
{
    public class AttachmentLogCreateDto : AttachmentLogDto
    {
    }
}
