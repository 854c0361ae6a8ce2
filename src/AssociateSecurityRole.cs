/*
 * Workflow activities that give a user a named security role, take it away, or report whether the
 * user holds it. Each activity builds an organization service for the initiating user and reads
 * the user reference and role name. It passes both to PylotTools, where GetRoleId resolves the
 * name to a role id within the user's business unit and DoesUserHaveRole reads the user's current
 * role names. Associate and disassociate run only after that check, so each makes at most one
 * membership change.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;
using Microsoft.Xrm.Sdk.Query;

namespace AutoPylot
{
    public class AssociateSecurityRole : CodeActivity
    {
        [RequiredArgument]
        [Input("User")]
        [ReferenceTarget("systemuser")]
        public InArgument<EntityReference> userRefInput { get; set; }

        [RequiredArgument]
        [Input("Role Name")]
        public InArgument<string> roleNameInput { get; set; }

        protected override void Execute(CodeActivityContext context)
        {
            var currentUserContext = context.GetExtension<IWorkflowContext>();
            var serviceFactory = context.GetExtension<IOrganizationServiceFactory>();

            // The service acts as the initiating user, so the role queries and the association
            // calls are limited by that user's privileges.
            var service = serviceFactory.CreateOrganizationService(currentUserContext.InitiatingUserId);

            EntityReference userRef = userRefInput.Get(context);
            String roleToAssociate = roleNameInput.Get(context);

            PylotTools tools = new PylotTools();
            // The id comes from the user's own business unit, and only an exactly matching name
            // that is unique there resolves to a non-empty id.
            Guid roleId = tools.GetRoleId(roleToAssociate, userRef.Id, service);

            // The check matches the whole role name, ignoring case.
            if (!tools.DoesUserHaveRole(roleToAssociate, userRef.Id, service, true))
            {
                // The role is linked through the systemuser to role many-to-many relationship.
                service.Associate("systemuser", userRef.Id, new Relationship("systemuserroles_association"), new EntityReferenceCollection() { new EntityReference("role", roleId) });
            }
        }
    }

    public class DisassociateSecurityRole : CodeActivity
    {
        [RequiredArgument]
        [Input("User")]
        [ReferenceTarget("systemuser")]
        public InArgument<EntityReference> userRefInput { get; set; }

        [RequiredArgument]
        [Input("Role Name")]
        public InArgument<string> roleNameInput { get; set; }

        protected override void Execute(CodeActivityContext context)
        {
            var currentUserContext = context.GetExtension<IWorkflowContext>();
            var serviceFactory = context.GetExtension<IOrganizationServiceFactory>();

            var service = serviceFactory.CreateOrganizationService(currentUserContext.InitiatingUserId);

            EntityReference userRef = userRefInput.Get(context);
            String roleToDisassociate = roleNameInput.Get(context);

            PylotTools tools = new PylotTools();
            Guid roleId = tools.GetRoleId(roleToDisassociate, userRef.Id, service);

            // The whole-name check prevents removal when the user only has a role whose name
            // contains this text, such as "Sales Manager" for "Sales".
            if (tools.DoesUserHaveRole(roleToDisassociate, userRef.Id, service, true))
            {
                service.Disassociate("systemuser", userRef.Id, new Relationship("systemuserroles_association"), new EntityReferenceCollection() { new EntityReference("role", roleId) });
            }
        }
    }

    public class DoesUserHaveRole : CodeActivity
    {
        [RequiredArgument]
        [Input("User")]
        [ReferenceTarget("systemuser")]
        public InArgument<EntityReference> userRefInput { get; set; }

        [RequiredArgument]
        [Input("Role Name")]
        public InArgument<string> roleNameInput { get; set; }

        [Output("User Has Role")]
        public OutArgument<Boolean> userHasRoleOutput { get; set; }

        protected override void Execute(CodeActivityContext context)
        {
            var currentUserContext = context.GetExtension<IWorkflowContext>();
            var serviceFactory = context.GetExtension<IOrganizationServiceFactory>();

            var service = serviceFactory.CreateOrganizationService(currentUserContext.InitiatingUserId);

            EntityReference userRef = userRefInput.Get(context);
            String roleToMatch = roleNameInput.Get(context);

            PylotTools tools = new PylotTools();
            Guid roleId = tools.GetRoleId(roleToMatch, userRef.Id, service);


            // Without wholeName this is a case-ignoring substring test, so input "sales" yields
            // true for a user holding only "Sales Manager".
            userHasRoleOutput.Set(context, tools.DoesUserHaveRole(roleToMatch, userRef.Id, service));

        }
    }
}
