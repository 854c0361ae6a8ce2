// Stand-in for the CRM server: records kept in memory, and every user may do everything.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace CrmServer
{
    /// <summary>
    /// An organization, and the factory of its service.
    /// </summary>
    public class OrganizationService : IOrganizationService, IOrganizationServiceFactory
    {
        private readonly List<Entity> records = new List<Entity>();

        /// <summary>
        /// The userId is ignored and the same service is returned, so every step runs with full
        /// rights, whereas CRM gives a service acting as that user.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return this;
        }

        public Guid Create(Entity entity)
        {
            // Any Id already set is overwritten with a new one, whereas CRM keeps an Id given on
            // create.
            entity.Id = Guid.NewGuid();
            entity[entity.LogicalName + "id"] = entity.Id;
            records.Add(entity);
            return entity.Id;
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression expression = (QueryExpression)query;
            return new EntityCollection(Rows(expression.EntityName, expression.Criteria, expression.LinkEntities).ToList());
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            foreach (EntityReference role in relatedEntities)
            {
                if (!records.Any(record => record.LogicalName == "role" && record.Id == role.Id))
                {
                    throw new InvalidOperationException("role with id " + role.Id + " does not exist.");
                }
                if (records.Any(record => Linked(record, entityId, role.Id)))
                {
                    throw new InvalidOperationException("Cannot insert duplicate key.");
                }
                Entity link = new Entity("systemuserroles");
                link["systemuserid"] = entityId;
                link["roleid"] = role.Id;
                Create(link);
            }
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            records.RemoveAll(record => relatedEntities.Any(role => Linked(record, entityId, role.Id)));
        }

        private static bool Linked(Entity record, Guid userId, Guid roleId)
        {
            return record.LogicalName == "systemuserroles" && record["systemuserid"].Equals(userId) && record["roleid"].Equals(roleId);
        }

        /// <summary>
        /// Retrieve, Update, Delete and Execute all throw in this stub; CRM carries them out.
        /// </summary>
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) => throw new NotSupportedException();

        public void Update(Entity entity) => throw new NotSupportedException();

        public void Delete(string entityName, Guid id) => throw new NotSupportedException();

        public OrganizationResponse Execute(OrganizationRequest request) => throw new NotSupportedException();

        private IEnumerable<Entity> Rows(string entityName, FilterExpression filter, IEnumerable<LinkEntity> links)
        {
            return records.Where(record => record.LogicalName == entityName
                && filter.Conditions.All(condition => condition.Operator == ConditionOperator.Equal
                    ? Same(record.GetAttributeValue<object>(condition.AttributeName), condition.Values[0])
                    : throw new NotSupportedException(condition.Operator.ToString()))
                && links.All(link => Rows(link.LinkToEntityName, link.LinkCriteria, link.LinkEntities)
                    .Any(linked => Same(linked.GetAttributeValue<object>(link.LinkToAttributeName), record.GetAttributeValue<object>(link.LinkFromAttributeName)))));
        }

        // Strings compare ignoring case, as the server's database does.
        private static bool Same(object left, object right)
        {
            return Equals(left, right) || left is string text && string.Equals(text, right as string, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// An IWorkflowContext that answers only who started the workflow.
    /// </summary>
    public class WorkflowContext : DispatchProxy
    {
        private Guid initiatingUserId;

        public static IWorkflowContext StartedBy(Guid userId)
        {
            IWorkflowContext context = Create<IWorkflowContext, WorkflowContext>();
            ((WorkflowContext)(object)context).initiatingUserId = userId;
            return context;
        }

        /// <summary>
        /// Only InitiatingUserId is answered and any other member throws, where a real workflow
        /// context supplies them all.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            return targetMethod.Name == "get_InitiatingUserId" ? initiatingUserId : throw new NotSupportedException(targetMethod.Name);
        }
    }
}
