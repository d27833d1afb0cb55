/*
 * Keeps the document session passed to its constructor. Next to it, TestPermissionResult pairs a
 * list of group models with an authorization result for display.
 */
using System.Collections.Generic;
using Octopus.Core.Indexes.GroupIndirectParents;
using Octopus.Core.Indexes.UserGroups;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Services;
using Octopus.Portal.Areas.Configuration.Models.Groups;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Client.Linq;

namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    public class TestPermissionCommand
    {
        readonly IDocumentSession session;

        public TestPermissionCommand(IDocumentSession session)
        {
            this.session = session;
        }
    }

    public class TestPermissionResult
    {
        public IList<GroupModel> UserGroups { get; set; }

        /// <summary>
        /// The outcome of checking the permission for the selected user.
        /// </summary>
        public AuthorizationResult AuthorizationResult { get; set; }
    }
}
