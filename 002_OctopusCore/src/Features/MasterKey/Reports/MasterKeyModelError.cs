/*
 * Pairs the description of a model with the error met while processing it, rendered as the
 * description, a colon and the error text.
 */
using System;

namespace Octopus.Core.Features.MasterKey.Reports
{
    public class MasterKeyModelError
    {
        public MasterKeyModelError(Type modelType, object model, string error)
        {
            ModelDescription = new MasterKeyModelDescription(modelType, model);
            Error = error;
        }

        public MasterKeyModelDescription ModelDescription { get; }

        public string Error { get; }

        public override string ToString()
        {
            return $"{ModelDescription}: {Error}";
        }
    }
}
