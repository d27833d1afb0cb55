/*
 * Base descriptor that adds the model type a responder works on to the responder type held by
 * ResponseDescriptor.
 */
using System;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Api
{
    public abstract class ModelResponseDescriptor : ResponseDescriptor
    {
        protected ModelResponseDescriptor(Type modelType, Type responderImplementationType) : base(responderImplementationType)
        {
            ModelType = modelType;
        }

        public Type ModelType { get; }
    }
}
