/*
 * Stand-in for a Dynamics organisation, kept in memory for the life of the process. Create stores
 * a copy of the record under a new id (statecode Open unless set) and prints it; RetrieveMultiple
 * answers a FetchXML query with the records of its entity that match all its 'eq' conditions.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class StandInOrganization : IOrganizationService
    {
        /// <summary>
        /// Static, so every instance in the process shares one store, which the real service has no
        /// counterpart for.
        /// </summary>
        static readonly List<Entity> Records = new List<Entity>();

        public Guid Create(Entity entity)
        {
            Entity record = new Entity(entity.LogicalName, Guid.NewGuid());
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                record.Attributes[attribute.Key] = attribute.Value;
            }
            if (!record.Attributes.Contains("statecode"))
            {
                record.Attributes["statecode"] = new OptionSetValue(0);
            }
            lock (Records)
            {
                Records.Add(record);
            }
            Console.WriteLine("Dynamics stand-in: created " + record.LogicalName + " " + record.Id + ": "
                + string.Join(", ", record.Attributes.Select(a => a.Key + "=" + (a.Key == "documentbody" ? ((string)a.Value).Length + " characters" : Text(a.Value)))));
            return record.Id;
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            XElement entity = XDocument.Parse(((FetchExpression)query).Query).Descendants("entity").First();
            // Only 'eq' conditions are applied, and they are compared as text; Dynamics also
            // applies the other FetchXML operators.
            List<XElement> conditions = entity.Descendants("condition").Where(c => (string)c.Attribute("operator") == "eq").ToList();
            lock (Records)
            {
                return new EntityCollection(Records
                    .Where(r => r.LogicalName == (string)entity.Attribute("name"))
                    .Where(r => conditions.All(c => r.Attributes.Contains((string)c.Attribute("attribute"))
                        && Text(r.Attributes[(string)c.Attribute("attribute")]) == (string)c.Attribute("value")))
                    .ToList());
            }
        }

        static string Text(object value)
        {
            OptionSetValue option = value as OptionSetValue;
            EntityReference reference = value as EntityReference;
            return option != null ? option.Value.ToString() : reference != null ? reference.Id.ToString() : Convert.ToString(value);
        }

        /// <summary>
        /// These throw NotSupportedException in this stub, where the real service carries out each
        /// call.
        /// </summary>
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { throw new NotSupportedException(); }
        public void Update(Entity entity) { throw new NotSupportedException(); }
        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }
        public OrganizationResponse Execute(OrganizationRequest request) { throw new NotSupportedException(); }
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
    }
}
