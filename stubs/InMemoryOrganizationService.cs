// Stand-in for the Dynamics 365 organization service, which can't be had here: it holds records in
// memory and serves the metadata of schema.xml, with only the calls that the plug-ins make.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace OrganizationStandIn
{
    public class InMemoryOrganizationService : IOrganizationService
    {
        private readonly Dictionary<string, AttributeMetadata[]> schema;
        private readonly List<Entity> records = new List<Entity>();

        public InMemoryOrganizationService(string schemaPath)
        {
            schema = XDocument.Load(schemaPath).Root.Elements("entity").ToDictionary(
                entity => (string)entity.Attribute("name"),
                entity => entity.Elements("attribute")
                    .Select(attribute => (AttributeMetadata)new SchemaAttribute((string)attribute.Attribute("name"), Enum.Parse<AttributeTypeCode>((string)attribute.Attribute("type"))))
                    .ToArray());
        }

        public Guid Create(Entity entity)
        {
            Entity stored = Copy(entity, new ColumnSet(true));
            if (stored.Id == Guid.Empty)
            {
                stored.Id = Guid.NewGuid();
            }
            records.Add(stored);
            return stored.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Entity stored = Find(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes)
            {
                stored[attribute.Key] = attribute.Value;
            }
        }

        public void Delete(string entityName, Guid id)
        {
            records.Remove(Find(entityName, id));
        }

        /// <summary>
        /// Records of the query's entity that meet every Equal condition of its criteria, one page
        /// of them when PageInfo gives a count.
        /// </summary>
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var expression = query as QueryExpression ?? throw new NotSupportedException(query.GetType().Name);
            // Only top-level Equal conditions apply in this stub, and any other operator throws.
            // Nested filters, an Or filter operator, link entities and orders are ignored, unlike
            // the organization service, which honours them.
            var matches = records.Where(record => record.LogicalName == expression.EntityName && expression.Criteria.Conditions.All(condition => Meets(record, condition))).ToList();
            // With no PageInfo.Count this stub returns every match in one page, whereas the
            // organization service returns at most 5000 records per page.
            int size = expression.PageInfo.Count > 0 ? expression.PageInfo.Count : matches.Count;
            int skip = Math.Max(expression.PageInfo.PageNumber - 1, 0) * size;
            var collection = new EntityCollection(matches.Skip(skip).Take(size).Select(record => Copy(record, expression.ColumnSet)).ToList());
            collection.EntityName = expression.EntityName;
            collection.MoreRecords = skip + size < matches.Count;
            if (collection.MoreRecords)
            {
                collection.PagingCookie = (skip + size).ToString();
            }
            return collection;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is RetrieveMultipleRequest retrieveMultiple)
            {
                return new RetrieveMultipleResponse { Results = { ["EntityCollection"] = RetrieveMultiple(retrieveMultiple.Query) } };
            }
            if (request is RetrieveEntityRequest retrieveEntity)
            {
                var metadata = new EntityMetadata { LogicalName = retrieveEntity.LogicalName };
                // The SDK gives EntityMetadata.Attributes no public setter; the server fills it.
                typeof(EntityMetadata).GetProperty(nameof(EntityMetadata.Attributes)).SetValue(metadata, schema[retrieveEntity.LogicalName]);
                return new RetrieveEntityResponse { Results = { ["EntityMetadata"] = metadata } };
            }
            throw new NotSupportedException(request.RequestName);
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        private Entity Find(string entityName, Guid id)
        {
            // A missing record throws InvalidOperationException in this stub, while the
            // organization service throws FaultException<OrganizationServiceFault>.
            return records.FirstOrDefault(record => record.LogicalName == entityName && record.Id == id)
                ?? throw new InvalidOperationException(entityName + " with id " + id + " does not exist");
        }

        private static Entity Copy(Entity record, ColumnSet columnSet)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (var attribute in record.Attributes.Where(attribute => columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key)))
            {
                copy[attribute.Key] = attribute.Value;
            }
            return copy;
        }

        /// <summary>
        /// A lookup is compared by the id it refers to.
        /// </summary>
        private static bool Meets(Entity record, ConditionExpression condition)
        {
            if (condition.Operator != ConditionOperator.Equal)
            {
                throw new NotSupportedException(condition.Operator.ToString());
            }
            object value = record.Contains(condition.AttributeName) ? record[condition.AttributeName] : null;
            return Equals(value is EntityReference reference ? reference.Id : value, condition.Values[0]);
        }

        private class SchemaAttribute : AttributeMetadata
        {
            public SchemaAttribute(string logicalName, AttributeTypeCode type) : base(type)
            {
                LogicalName = logicalName;
            }
        }
    }
}
