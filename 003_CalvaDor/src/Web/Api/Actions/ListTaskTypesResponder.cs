/*
 * Builds the list of built-in task types by reflection, reading each type that carries a
 * BuiltInTaskAttribute from the assembly holding BuiltInTasks. It returns them as JSON with status
 * OK, and the request needs no permission.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nancy;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ListTaskTypesResponder : CustomQueryResponder<ListTaskTypesResponder>
    {
        private static readonly OctopusJsonRegistration<IEnumerable<TaskTypeResource>> resultRegistration = RegisterReturnedResponse<IEnumerable<TaskTypeResource>>(HttpStatusCode.OK);

        protected override IResponseProvider ExecuteRegistered()
        {
            // Every type in that assembly is scanned, and types without the attribute are dropped.
            // The attribute's Name becomes the Id and its DisplayName becomes the Name, so the
            // sort below is by display name.
            var builtinTasks = (from type in typeof(BuiltInTasks).Assembly.GetTypes()
                                let attribute = type.GetCustomAttribute<BuiltInTaskAttribute>()
                                where attribute != null
                                select new TaskTypeResource
                                {
                                    Id = attribute.Name, 
                                    Name = attribute.DisplayName
                                })
                .OrderBy(x => x.Name)
                .ToList();

            return resultRegistration.ReturnOctopusJson(this, builtinTasks.ToList());
        }

        protected override Permission ActionLevelPermission => Permission.None;
    }
}
