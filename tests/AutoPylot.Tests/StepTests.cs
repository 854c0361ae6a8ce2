/*
 * Tests each AutoPylot step end to end. Each test writes an organization file, calls Program.Main
 * with the file and the step's arguments, and compares the lines written to the console. Run
 * points both standard output and standard error at one buffer, so an error message comes back
 * like any other line.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Xunit;

namespace AutoPylot.Tests
{
    /// <summary>
    /// Runs each step through the example, which does CRM's part.
    /// </summary>
    public class StepTests
    {
        private static string[] Run(string organization, params string[] step)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, organization);
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetError(output);
            Program.Main(step.Prepend(file).ToArray());
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void AssociateSecurityRoleGivesTheRoleOfTheUsersUnitUnlessItIsHeld()
        {
            // bob is in unit East, so the East role named Sales is added beside his Sales Manager
            // role; alice already holds the unitless Sales role and keeps just that one.
            string organization = "Sales: alice\nEast/Sales:\nEast/Sales Manager: bob";
            Assert.Equal(new[] { "bob: Sales, Sales Manager" }, Run(organization, "AssociateSecurityRole", "bob", "Sales"));
            Assert.Equal(new[] { "alice: Sales" }, Run(organization, "AssociateSecurityRole", "alice", "Sales"));
        }

        [Fact]
        public void DisassociateSecurityRoleRemovesAHeldRole()
        {
            Assert.Equal(new[] { "bob: Marketing" }, Run("Sales:\nEast/Sales: bob\nEast/Marketing: bob", "DisassociateSecurityRole", "bob", "Sales"));
        }

        [Fact]
        public void DoesUserHaveRoleMatchesPartOfAHeldRoleNameInAnyCase()
        {
            string organization = "Sales Manager: alice\nMarketing: bob";
            Assert.Equal("userHasRoleOutput: True", Run(organization, "DoesUserHaveRole", "alice", "sales")[0]);
            Assert.Equal("userHasRoleOutput: False", Run(organization, "DoesUserHaveRole", "alice", "Marketing")[0]);
        }

        [Fact]
        public void AssociateSecurityRoleFailsOnARoleNameThatIsShared()
        {
            // Two roles share the name Sales, and the expected message names Guid.Empty as the id
            // of the missing role.
            Assert.Equal(new[] { "role with id " + Guid.Empty + " does not exist." }, Run("Sales:\nSales:", "AssociateSecurityRole", "alice", "Sales"));
        }
    }
}
