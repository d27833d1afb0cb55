/*
 * Carries a machine of a deployment environment through the API, with validation attributes on the
 * editable fields. CreateFrom splits the machine's Uri into host and port strings. ParseUri joins
 * a host and port back into an http Uri, the reverse of that split.
 */
using System;
using System.Globalization;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using System.Web.Mvc;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Portal.Areas.Api.Models
{
    public class MachineResource:IResource
    {
        public string Id { get; set; }
        public string EnvironmentId { get; set; }

        [Required(ErrorMessage = "Please enter a name for the machine")]
        [StringLength(50)]
        public string Name { get; set; }
        /// <summary>
        /// Holds the full Uri text when read from a machine. ParseUri does not use it.
        /// </summary>
        public string TentacleEndpoint { get; set; }

        [ValidUrl(Prefix="http://", Suffix=":10933")]
        [Required(ErrorMessage = "Please enter the machine hostname.")]
        [StringLength(200)]
        public string TentacleHostName { get; set; }

        /// <summary>
        /// Digits only and at most six characters. A blank value is allowed here and gets a default
        /// in ParseUri.
        /// </summary>
        [ValidUrl(Prefix = "http://localhost:")]
        [StringLength(6)]
        [RegularExpression("^[0-9]+$")]
        public string TentaclePort { get; set; }

        [Required(ErrorMessage = "Please enter a thumbprint")]
        [StringLength(100)]
        public string Thumbprint { get; set; }

        public Uri ParseUri()
        {
            var port = string.IsNullOrWhiteSpace(TentaclePort)
                ? "10933"
                : TentaclePort;
            return new Uri("http://" + TentacleHostName + ":" + port);
        }

        public LinkCollection Links { get; set; }

        public static MachineResource CreateFrom(DeploymentEnvironment environment, Machine machine, UrlHelper url)
        {
            var resource = new MachineResource
            {
                Id = machine.Id,
                Name = machine.Name,
                TentacleEndpoint = machine.Uri.ToString(),
                TentacleHostName = machine.Uri.Host,
                TentaclePort = machine.Uri.Port.ToString(CultureInfo.InvariantCulture),
                EnvironmentId = environment.Id,
                Thumbprint = machine.Thumbprint,
            };
            resource.Links = new LinkCollection(url.Action("Get", "Machines", new {environment = environment.Id, id = machine.Id, area="Api"}));
            resource.Links.Add("Environment", url.Action("Get", "Environments", new { id = environment.Id, area = "Api" }));
            return resource;
        }
    }
}
