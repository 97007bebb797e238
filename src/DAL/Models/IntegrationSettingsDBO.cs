/*
 * A row of integration_settings: one named value of an integration, such as its Url.
 */
namespace IncidentReporter.DAL.Models
{
    public class IntegrationSettingsDBO
    {
        public string KeyName { get; set; }
        public string KeyValue { get; set; }
    }
}
