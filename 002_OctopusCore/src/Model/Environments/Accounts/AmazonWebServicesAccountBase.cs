using System;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Model.Environments.Accounts
{
    public abstract class AmazonWebServicesAccountBase : Account
    {
        protected AmazonWebServicesAccountBase(string spaceId) : base(spaceId) {}
        
        /// <summary>
        /// Matches only a variable of the AWS account type whose value equals this Id. The same id
        /// in another variable type does not match.
        /// </summary>
        public override bool CanExpandVariable(VariableDeclaration variable)
        {
            //note, this requires a matching type to be set for the account meaning that we can't just do a string substitution
            return variable.Value == Id && variable.Type == VariableType.AmazonWebServicesAccount;
        }
    }
}
