/*
 * The Event model as a queue message fills it and the handler reads it.
 */
using IncidentReporter.DynamicsIntegration.Models;
using Newtonsoft.Json;
using System.Linq;
using Xunit;

namespace IncidentReporter.DynamicsIntegration.Tests
{
    public class EventTests
    {
        [Fact]
        public void AddReplacesAKeyAndMissingKeysGiveDefaults()
        {
            Event incidentEvent = JsonConvert.DeserializeObject<Event>("{\"EventName\":\"IncidentCreated\",\"EventArgs\":[{\"Key\":\"IncidentID\",\"Value\":1},{\"Key\":\"Source\",\"Value\":\"app\"}]}");
            // Json.NET reads a JSON integer held in an object as a long, hence 1L.
            Assert.Equal(1L, incidentEvent["IncidentID"]);

            incidentEvent.Add("IncidentID", 2);
            // The test expects Add to drop the existing pair and append the new one, moving
            // IncidentID after Source.
            Assert.Equal(new[] { "Source", "IncidentID" }, incidentEvent.EventArgs.Select(pair => pair.Key));
            Assert.Equal(2, incidentEvent.Get<int>("IncidentID"));
            Assert.Equal("app", incidentEvent.Get("Source"));
            // Key lookup is expected to be case-sensitive.
            Assert.Null(incidentEvent.Get("incidentid"));
            // A missing key is expected to give default(T), here 0.
            Assert.Equal(0, incidentEvent.Get<int>("Missing"));

            Event empty = new Event();
            Assert.Null(empty["IncidentID"]);
            empty.Add("IncidentID", 3);
            // A value added in code keeps its own type, an int, with no JSON step to make it a
            // long.
            Assert.Equal(3, empty["IncidentID"]);
        }
    }
}
