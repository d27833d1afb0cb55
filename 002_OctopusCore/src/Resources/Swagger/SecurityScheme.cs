/*
 * Security scheme base with a type and a description; the basic variant sets its type to "basic"
 * when constructed.
 */
using System;

namespace Octopus.Core.Resources.Swagger
{
    public abstract class SecurityScheme
    {
        protected SecurityScheme()
        {
        }

        public string Type { get; set; }
        public string Description { get; set; }
    }

    public class BasicAuthScheme : SecurityScheme
    {
        public BasicAuthScheme()
        {
            Type = "basic";
        }
    }
}
