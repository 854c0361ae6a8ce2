/*
 * Builds an organization in memory from a text file, runs one named workflow step for one user,
 * and prints the step's outputs and then that user's roles sorted by name. The arguments are the
 * file, the step's class name, the user's name and the role name given to the step. The step
 * reaches the same OrganizationService through the invoker's extensions. Any exception, including
 * missing arguments, ends the run with its message on standard error and exit code 1.
 */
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
            // Creates each user only once, keyed by exact name, so a user keeps the unit of the
            // first role line that names them and later calls return the stored id.
            Guid User(string name, object unit)
            {
                if (!users.ContainsKey(name))
                {
                    Entity user = new Entity("systemuser");
                    user["fullname"] = name;
                    user["businessunitid"] = unit;
                    users[name] = service.Create(user);
                }
                return users[name];
            }

            try
            {
                // Only lines with a colon count. For example, "East/Sales Manager: bob, carol"
                // gives the role Sales Manager in unit East, held by bob and carol, while "Sales:
                // alice" gives a role with a null unit.
                foreach (string[] line in File.ReadAllLines(args[0]).Where(line => line.Contains(':')).Select(line => line.Split(':')))
                {
                    string[] names = line[0].Split('/');
                    Entity role = new Entity("role");
                    role["name"] = names.Last().Trim();
                    role["businessunitid"] = names.Length > 1 ? names[0] : null;
                    service.Create(role);
                    foreach (string name in line[1].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    {
                        // If one line names a user twice, the service throws on the duplicate link
                        // and the run ends.
                        service.Associate("systemuser", User(name, role["businessunitid"]), new Relationship("systemuserroles_association"), new EntityReferenceCollection() { role.ToEntityReference() });
                    }
                }
                // The step's user is added with no unit when the file does not name them.
                Guid userId = User(args[2], null);
                // args[1] must name a CodeActivity type in the step assembly; an unknown name
                // throws, so the run exits with 1.
                WorkflowInvoker invoker = new WorkflowInvoker((CodeActivity)Activator.CreateInstance(typeof(AutoPylot.DoesUserHaveRole).Assembly.GetType("AutoPylot." + args[1], true)));
                invoker.Extensions.Add(WorkflowContext.StartedBy(userId));
                invoker.Extensions.Add(service);
                foreach (KeyValuePair<string, object> output in invoker.Invoke(new Dictionary<string, object>() { { "userRefInput", new EntityReference("systemuser", userId) }, { "roleNameInput", args[3] } }))
                {
                    Console.WriteLine(output.Key + ": " + output.Value);
                }

                QueryExpression query = new QueryExpression("role");
                // Joins each role to the link records holding this user's id, so only the roles
                // the user holds after the step are listed.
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
