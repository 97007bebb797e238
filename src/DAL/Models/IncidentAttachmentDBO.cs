/*
 * A row of incident_attachments: the file's path relative to the ATTACHMENT_PATH setting.
 */
namespace IncidentReporter.DAL.Models
{
    public class IncidentAttachmentDBO
    {
        public string MediaUrl { get; set; }
    }
}
