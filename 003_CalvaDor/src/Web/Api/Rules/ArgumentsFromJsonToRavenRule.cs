/*
 * Before a server task is stored, each argument value is replaced by a round-trip copy. The value
 * is serialized with the client's default Json.NET settings, then deserialized as object by the
 * Json.NET copy bundled with Raven.
 */
using System.Linq;
using Nancy;
using Octopus.Client.Model;
using Newtonsoft.Json;
using Octopus.Client.Serialization;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Web.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ArgumentsFromJsonToRavenRule : PersistenceRule<ServerTask, TaskResource>
    {
        public override string Description
        {
            get { return ""; }
        }

        protected override void AfterMapBeforeStore(ServerTask model, TaskResource resource, ISpecialRuleContext context)
        {
            // When Arguments is null, the rule does nothing.
            if (model.Arguments != null)
            {
                // The keys are copied to an array first, so the loop can reassign entries without
                // enumerating a collection it is changing.
                foreach (var key in model.Arguments.Keys.ToArray())
                {
                    var value = model.Arguments[key];
                    var json = JsonConvert.SerializeObject(value, JsonSerialization.GetDefaultSerializerSettings());
                    model.Arguments[key] = Raven.Imports.Newtonsoft.Json.JsonConvert.DeserializeObject<object>(json);
                }
            }
        }
    }
}
