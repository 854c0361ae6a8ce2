using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CrmServer;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Example
{
    /// <summary>
    /// Does CRM's part: loads an organization from a file and runs one step for a user.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            OrganizationService service = new OrganizationService();
            Dictionary<string, Guid> users = new Dictionary<string, Guid>();
            Guid User(string name)
            {
                if (!users.ContainsKey(name))
                {
                    Entity user = new Entity("systemuser");
                    user["fullname"] = name;
                    users[name] = service.Create(user);
                }
                return users[name];
            }

            try
            {
                foreach (string[] line in File.ReadAllLines(args[0]).Where(line => line.Contains(':')).Select(line => line.Split(':')))
                {
                    Entity role = new Entity("role");
                    role["name"] = line[0].Trim();
                    service.Create(role);
                    foreach (string name in line[1].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    {
                        service.Associate("systemuser", User(name), new Relationship("systemuserroles_association"), new EntityReferenceCollection() { role.ToEntityReference() });
                    }
                }
                Guid userId = User(args[2]);
                WorkflowInvoker invoker = new WorkflowInvoker((Activity)Activator.CreateInstance(typeof(AutoPylot.DoesUserHaveRole).Assembly.GetType("AutoPylot." + args[1], true)));
                invoker.Extensions.Add(WorkflowContext.StartedBy(userId));
                invoker.Extensions.Add(service);
                Dictionary<string, object> inputs = new Dictionary<string, object>() { { "userRefInput", new EntityReference("systemuser", userId) } };
                if (args.Length > 3)
                {
                    inputs["roleNameInput"] = args[3];
                }
                foreach (KeyValuePair<string, object> output in invoker.Invoke(inputs))
                {
                    Console.WriteLine(output.Key + ": " + output.Value);
                }

                QueryExpression query = new QueryExpression("role");
                query.AddLink("systemuserroles", "roleid", "roleid").LinkCriteria.AddCondition("systemuserid", ConditionOperator.Equal, userId);
                Console.WriteLine(args[2] + ": " + string.Join(", ", service.RetrieveMultiple(query).Entities.Select(role => role["name"]).OrderBy(name => name)));
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.Message);
                return 1;
            }
        }
    }
}
