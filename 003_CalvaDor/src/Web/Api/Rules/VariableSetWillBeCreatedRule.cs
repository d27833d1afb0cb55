/*
 * After an owner of variables is stored, the rule gives it a variable set if it has none. The set
 * takes the current space's id, records the owner and gets an id derived from the owner. It is
 * inserted in the same transaction, and its id is written back onto the owner.
 */
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class VariableSetWillBeCreatedRule : PersistenceRule<IHaveVariables, object>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }

        public ISpacePartition SpacePartition { get; set; }

        public override string Description => "This resource can have variables associated with it. After creating the resource, you can check the links on the created resource for a link to retrieve the variables.";

        protected override void AfterStore(IHaveVariables owner, object resource, ISpecialRuleContext context)
        {
            // An owner that already points at a variable set keeps it, so updates never create a
            // second set.
            if (!string.IsNullOrWhiteSpace(owner.VariableSetId))
                return;

            var variableSet = new VariableSet(SpacePartition.GetSpaceId<VariableSet>());
            variableSet.OwnerId = owner.Id;
            variableSet.WithId(owner.GetVariableSetIdForOwner());

            Transaction.Insert(variableSet);

            // This links the owner to the inserted set after the store has run.
            owner.VariableSetId = variableSet.Id;
        }
    }
}
