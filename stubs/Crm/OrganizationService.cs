// Plain stand-in for the Dynamics CRM host's organization service: records live in memory for
// the life of the object, and only the calls the plug-ins make are served.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Crm
{
    public class OrganizationService : IOrganizationService
    {
        private readonly Dictionary<Guid, Entity> _records;

        public OrganizationService(Guid userId) : this(userId, new Dictionary<Guid, Entity>())
        {
        }

        private OrganizationService(Guid userId, Dictionary<Guid, Entity> records)
        {
            UserId = userId;
            _records = records;
        }

        public Guid UserId { get; private set; }

        /// <summary>Every record, in the order they were created.</summary>
        public IEnumerable<Entity> Records
        {
            get { return _records.Values; }
        }

        /// <summary>The same records, seen by another user.</summary>
        public OrganizationService As(Guid userId)
        {
            return new OrganizationService(userId, _records);
        }

        public Guid Create(Entity entity)
        {
            var record = new Entity(entity.LogicalName, entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id);
            record["statecode"] = new OptionSetValue(0);
            record["statuscode"] = new OptionSetValue(1);
            record["ownerid"] = new EntityReference("systemuser", UserId);
            Merge(record, entity);
            _records.Add(record.Id, record);
            return record.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Merge(Find(entity.LogicalName, entity.Id), entity);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var expression = query as QueryExpression;
            if (expression != null)
            {
                // Only Equal conditions on the top-level criteria are applied here; other
                // operators, nested filters, an Or filter operator, linked entities and ordering
                // are ignored, unlike the real service, which honours them all.
                return Select(expression.EntityName, expression.Criteria.Conditions.Where(c => c.Operator == ConditionOperator.Equal)
                    .Select(c => new KeyValuePair<string, object>(c.AttributeName, c.Values.FirstOrDefault())), expression.ColumnSet);
            }
            XElement entity = XElement.Parse(((FetchExpression)query).Query).Element("entity");
            // For FetchXML only "eq" conditions are applied, and every attribute is returned
            // whatever the fetch asks for, unlike the real service.
            return Select((string)entity.Attribute("name"), entity.Descendants("condition").Where(c => (string)c.Attribute("operator") == "eq")
                .Select(c => new KeyValuePair<string, object>((string)c.Attribute("attribute"), (string)c.Attribute("value"))), new ColumnSet(true));
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            var retrieveMultiple = request as RetrieveMultipleRequest;
            if (retrieveMultiple != null)
            {
                var response = new RetrieveMultipleResponse();
                response.Results["EntityCollection"] = RetrieveMultiple(retrieveMultiple.Query);
                return response;
            }
            var setState = request as SetStateRequest;
            if (setState != null)
            {
                Entity record = Find(setState.EntityMoniker.LogicalName, setState.EntityMoniker.Id);
                record["statecode"] = new OptionSetValue(setState.State.Value);
                record["statuscode"] = new OptionSetValue(setState.Status.Value);
                return new SetStateResponse();
            }
            // Any other request throws here, where the real service would execute it.
            throw new NotSupportedException(request.RequestName + " is not served by this stand-in.");
        }

        public void Delete(string entityName, Guid id)
        {
            // Delete, Associate and Disassociate throw in this stub; the real service performs
            // them.
            throw new NotSupportedException("Delete is not served by this stand-in.");
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Associate is not served by this stand-in.");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate is not served by this stand-in.");
        }

        /// <summary>A value as CRM compares it in a condition.</summary>
        private static string Comparable(object value)
        {
            if (value is OptionSetValue) return ((OptionSetValue)value).Value.ToString(CultureInfo.InvariantCulture);
            if (value is Money) return ((Money)value).Value.ToString(CultureInfo.InvariantCulture);
            if (value is EntityReference) return ((EntityReference)value).Id.ToString();
            if (value is bool) return (bool)value ? "1" : "0";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private EntityCollection Select(string entityName, IEnumerable<KeyValuePair<string, object>> conditions, ColumnSet columns)
        {
            var matches = _records.Values.Where(r => r.LogicalName == entityName
                && conditions.All(c => r.Contains(c.Key) && String.Equals(Comparable(r[c.Key]), Comparable(c.Value), StringComparison.OrdinalIgnoreCase)));
            return new EntityCollection(matches.Select(r => Copy(r, columns)).ToList()) { EntityName = entityName };
        }

        private Entity Find(string entityName, Guid id)
        {
            Entity record;
            if (!_records.TryGetValue(id, out record) || record.LogicalName != entityName)
            {
                // A missing id, or a record of another entity, gives InvalidOperationException
                // here; the real service faults with FaultException<OrganizationServiceFault>.
                throw new InvalidOperationException(entityName + " With Id = " + id + " Does Not Exist");
            }
            return record;
        }

        private static Entity Copy(Entity record, ColumnSet columns)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (var attribute in record.Attributes.Where(a => a.Value != null && (columns.AllColumns || columns.Columns.Contains(a.Key))))
            {
                copy[attribute.Key] = Value(attribute.Value);
            }
            return copy;
        }

        private static void Merge(Entity record, Entity changes)
        {
            foreach (var attribute in changes.Attributes)
            {
                record[attribute.Key] = Value(attribute.Value);
            }
        }

        // CRM keeps money to four decimal places and hands out its own copies of reference values.
        private static object Value(object value)
        {
            if (value is Money) return new Money(Decimal.Round(((Money)value).Value, 4) + 0.0000m);
            if (value is OptionSetValue) return new OptionSetValue(((OptionSetValue)value).Value);
            if (value is EntityReference) return new EntityReference(((EntityReference)value).LogicalName, ((EntityReference)value).Id) { Name = ((EntityReference)value).Name };
            return value;
        }
    }
}
