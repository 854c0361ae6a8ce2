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
        public void AssociateSecurityRoleGivesTheRoleUnlessAMatchingRoleIsHeld()
        {
            Assert.Equal(new[] { "alice: Marketing, Sales" }, Run("Sales:\nMarketing: alice", "AssociateSecurityRole", "alice", "Sales"));
            Assert.Equal(new[] { "alice: Sales Manager" }, Run("Manager:\nSales Manager: alice", "AssociateSecurityRole", "alice", "Manager"));
        }

        [Fact]
        public void DisassociateSecurityRoleRemovesAHeldRole()
        {
            Assert.Equal(new[] { "alice: Marketing" }, Run("Sales: alice, bob\nMarketing: alice", "DisassociateSecurityRole", "alice", "Sales"));
        }

        [Fact]
        public void DoesUserHaveRoleMatchesPartOfAHeldRoleNameInAnyCase()
        {
            string organization = "Sales Manager: alice\nMarketing: bob";
            Assert.Equal("userHasRoleOutput: True", Run(organization, "DoesUserHaveRole", "alice", "sales")[0]);
            Assert.Equal("userHasRoleOutput: False", Run(organization, "DoesUserHaveRole", "alice", "Marketing")[0]);
        }

        [Fact]
        public void AssociateSecurityRoleFailsOnARoleNameThatIsSharedOrMissing()
        {
            string[] error = { "role with id " + Guid.Empty + " does not exist." };
            Assert.Equal(error, Run("Sales:\nSales:", "AssociateSecurityRole", "alice", "Sales"));
            Assert.Equal(error, Run("Sales:", "AssociateSecurityRole", "alice", "Support"));
        }
    }
}
