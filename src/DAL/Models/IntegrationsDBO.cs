/*
 * A row of integrations: an organisation's link to its Dynamics instance.
 */
namespace IncidentReporter.DAL.Models
{
    public class IntegrationsDBO
    {
        public int? Id { get; set; }
        public RecordStatus Status { get; set; }
        public string Remarks { get; set; }
    }
}
