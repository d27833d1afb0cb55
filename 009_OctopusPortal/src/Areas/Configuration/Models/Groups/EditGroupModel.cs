/*
 * Carries a group's editable name, plus its current users and child groups, to the edit view; the
 * form is validated by EditGroupModelValidator.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using FluentValidation.Attributes;
using Octopus.Portal.Models;

namespace Octopus.Portal.Areas.Configuration.Models.Groups
{
    [Validator(typeof(EditGroupModelValidator))]
    public class EditGroupModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public IList<UserResource> SelectedUsers { get; set; }
        public IList<GroupModel> SelectedGroups { get; set; }
        public bool CanBeDeleted { get; set; }
        /// <summary>
        /// The Id decides between create and update: a blank Id means the post will make a new
        /// Group.
        /// </summary>
        public bool IsExisting { get { return !string.IsNullOrWhiteSpace(Id); } }

        /// <summary>
        /// Members arrive already converted, because looking them up needs the session, which this
        /// model does not hold.
        /// </summary>
        public static EditGroupModel CreateFrom(Group group, IList<UserResource> selectedUsers, IList<GroupModel> selectedGroups)
        {
            var model = new EditGroupModel
            {
                Id = group.Id,
                Name = @group.Name,
                SelectedUsers = selectedUsers,
                SelectedGroups = selectedGroups,
                CanBeDeleted = group.CanBeDeleted
            };
            return model;
        }
    }
}
