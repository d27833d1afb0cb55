/*
 * API shape of a deployment environment. CreateFrom copies an environment's fields and attaches
 * its self and Machines links, and ApplyChanges writes edited values back onto an environment.
 */
using System.Runtime.Serialization;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Portal.Models
{

    [System.Xml.Serialization.XmlRoot("Environment", Namespace = Areas.Api.ApiConstants.Namespace)]
    public class EnvironmentResource : IResource
    {
        /// <summary>
        /// The Order values fix the order of members in serialized output.
        /// </summary>
        [DataMember(Order = 1)]
        public string Id { get; set; }

        [DataMember(Order = 2)]
        [Required(ErrorMessage = "Please enter a name")]
        [StringLength(50)]
        [Trim]
        public string Name { get; set; }

        [Trim]
        [DataMember(Order = 3)]
        public string Description { get; set; }
        
        [DataMember(Order = 4)]
        public int SortOrder { get; set; }

        [DataMember(Order = 5)]
        public LinkCollection Links { get; set; }

        public static EnvironmentResource CreateFrom(Core.Model.DeploymentEnvironment environment)
        {
            var model = new EnvironmentResource
            {
                Id = environment.Id,
                Name = environment.Name,
                Description = environment.Description,
                SortOrder = environment.SortOrder
            };

            // The collection starts with the environment's Get route, and the Machines link is
            // added under its own name.
            model.Links = new LinkCollection(Octopus.Shared.Web.Routes.Api.Environments.Get(model.Id));
            model.Links.Add("Machines", Octopus.Shared.Web.Routes.Api.Environments.Machines(model.Id));

            return model;
        }

        /// <summary>
        /// Only Name and Description are copied back; Id and SortOrder on the target stay as they
        /// were, and the same instance is returned. A null Description is stored as empty text.
        /// </summary>
        public DeploymentEnvironment ApplyChanges(DeploymentEnvironment environment)
        {
            environment.Name = Name;
            environment.Description = Description ?? string.Empty;
            return environment;
        }
    }
}
