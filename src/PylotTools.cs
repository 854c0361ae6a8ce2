using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace AutoPylot
{
    /// <summary>
    /// Role lookups run through whichever organization service the caller passes, under that
    /// service's user.
    /// </summary>
    class PylotTools
    {
        /// <summary>
        /// Matches on the exact role name; only one result gives an id, and no match or several
        /// matches return Guid.Empty.
        /// Only roles of the user's business unit, the ones the user can be given, are matched.
        /// </summary>
        public Guid GetRoleId(String roleName, Guid userId, IOrganizationService service)
        {
            QueryExpression queryRoles = new QueryExpression("role");
            queryRoles.Criteria.AddCondition("name", ConditionOperator.Equal, roleName);
            queryRoles.AddLink("systemuser", "businessunitid", "businessunitid").LinkCriteria.AddCondition("systemuserid", ConditionOperator.Equal, userId);
            EntityCollection roles = service.RetrieveMultiple(queryRoles);

            if (roles.Entities.Count == 1)
            {
                return roles.Entities[0].Id;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Returns true when any role linked to the user has a name containing roleName, ignoring
        /// case; "Sales" matches "Sales Manager".
        /// With wholeName, the whole name must match.
        /// </summary>
        public Boolean DoesUserHaveRole(String roleName, Guid userId, IOrganizationService service, Boolean wholeName = false)
        {
            Boolean hasRole = false;

            QueryExpression query = new QueryExpression();
            query.EntityName = "role";
            query.ColumnSet = new ColumnSet();
            query.ColumnSet.AddColumn("name");
            ConditionExpression condition = new ConditionExpression();
            condition.AttributeName = "systemuserid";
            condition.Operator = ConditionOperator.Equal;
            condition.Values.Add(userId);
            // Joins role to systemuserroles and then to systemuser, so only roles assigned to
            // userId come back.
            LinkEntity systemUserRoleLink = new LinkEntity();
            systemUserRoleLink.LinkFromAttributeName = "roleid";
            systemUserRoleLink.LinkFromEntityName = "role";
            systemUserRoleLink.LinkToEntityName = "systemuserroles";
            systemUserRoleLink.LinkToAttributeName = "roleid";
            LinkEntity systemUserLink = new LinkEntity();
            systemUserLink.LinkFromEntityName = "systemuserroles";
            systemUserLink.LinkFromAttributeName = "systemuserid";
            systemUserLink.LinkToEntityName = "systemuser";
            systemUserLink.LinkToAttributeName = "systemuserid";
            systemUserLink.LinkCriteria = new FilterExpression();
            systemUserLink.LinkCriteria.Conditions.Add(condition);
            systemUserRoleLink.LinkEntities.Add(systemUserLink);
            query.LinkEntities.Add(systemUserRoleLink);
            EntityCollection results = service.RetrieveMultiple(query);
            if (results != null && results.Entities.Count > 0)
            {
                foreach (Entity result in results.Entities)
                {
                    // Each name is lowercased before the comparison, so the check ignores case; a
                    // null roleName throws here.
                    String name = result.Attributes["name"].ToString().ToLower();
                    if (wholeName ? name == roleName.ToLower() : name.Contains(roleName.ToLower()))
                        hasRole = true;
                }
            }

            return hasRole;
        }
    }
}
