/*
 * Holds an account's ID, optional name and contributed variables, all set through the constructor
 * and only privately settable afterwards.
 */
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Accounts
{
    public class ExecutionsAccount
    {
        public ExecutionsAccount(string id, string? name, VariableCollection contributedVariables)
        {
            Id = id;
            Name = name;
            ContributedVariables = contributedVariables;
        }

        public string Id { get; private set; }

        public string? Name { get; private set; }

        public VariableCollection ContributedVariables { get; private set; }
    }
}
