/*
 * Adds or updates one permission inside the global permission set document. It loads the set and
 * looks for an entry with the posted id. If none matches, it builds an instance from the posted
 * type name and appends it. It then copies the posted fields, including the project and
 * environment ids for types that implement those interfaces, and saves the session.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Security;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public class SavePermissionCommand
    {
        readonly IDocumentSession session;

        public SavePermissionCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(EditPermissionPostModel input)
        {
            var permissionSet = session.Load<PermissionSet>(PermissionSet.GlobalId);

            // A posted id that matches no entry, for example an empty id on a new permission,
            // falls through to creation.
            var existingPermission = permissionSet.Permissions.FirstOrDefault(p => p.Id == input.Id);
            Permission permission = existingPermission;
            if(existingPermission == null)
            {
                permission = PermissionTypeMap.CreatePermission(input.PermissionType);
                // Appended before its fields are set; the later assignments still reach it through
                // the same reference.
                permissionSet.Permissions.Add(permission);
            }

            permission.IsDisabled = input.IsDisabled;
            permission.GroupId = input.GroupId;
            permission.Action = input.Action;
            var hasProject = permission as IRegardingProject;
            if(hasProject != null)
                hasProject.ProjectId = String.IsNullOrWhiteSpace(input.ProjectId) ? null : input.ProjectId;
            var hasEnvironment = permission as IRegardingEnvironment;
            if(hasEnvironment != null)
                hasEnvironment.EnvironmentId = String.IsNullOrWhiteSpace(input.EnvironmentId) ? null : input.EnvironmentId;


            // The set was loaded by this session, so changes to it are tracked without a Store
            // call.
            session.SaveChanges();
        }
    }
}
