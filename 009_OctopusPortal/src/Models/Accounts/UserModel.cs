/*
 * Edit model for a user account. CreateFrom copies each field from a Core User entity and falls
 * back to the username when the display name is blank.
 */
using Octopus.Core.Model;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace Octopus.Portal.Models.Accounts
{
    public class UserModel
    {
        public string Id { get; set; }

        [Required, StringLength(25), Display(Name = "Username")]
        [Editor("SingleLineText", "Forms")]
        public string Username { get; set; }

        [Required, StringLength(75), Display(Name = "Display name")]
        [Editor("SingleLineText", "Forms")]
        [Remote("UsernameOk", "Validation", AdditionalFields = "InitialUsername", ErrorMessage = "That username is unavailable")]
        public string DisplayName { get; set; }

        [Required, EmailAddress, StringLength(254), Display(Name = "Email address")]
        [Editor("SingleLineText", "Forms")]
        [Remote("EmailOk", "Validation", AdditionalFields = "InitialEmailAddress", ErrorMessage = "That email address is already in use")]
        public string EmailAddress { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// Uses the same text editor template as the other fields but is flagged read-only in model
        /// metadata.
        /// </summary>
        [Editor("SingleLineText", "Forms")]
        [Display(Name = "API Key"), ReadOnly(true)]
        public string ApiKey { get; set; }

        /// <summary>
        /// user is dereferenced directly, so it must not be null.
        /// </summary>
        public static UserModel CreateFrom(User user)
        {
            var model = new UserModel
                {
                    Id = user.Id,
                    Username = user.Username,
                    DisplayName = user.DisplayName,
                    EmailAddress = user.EmailAddress,
                    IsActive = user.IsActive,
                    ApiKey = user.ApiKey
                };

            // A null, empty or whitespace display name is replaced by the username, so the
            // required field is already filled; for example, Username "ops" with DisplayName "  "
            // gives DisplayName "ops".
            if (string.IsNullOrWhiteSpace(model.DisplayName))
                model.DisplayName = model.Username;

            return model;
        }
    }
}
