/*
 * Lets a caller set the relational transaction; the property has no getter.
 */
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Validation
{
    public interface IValidatorContext
    {
        public IRawRelationalTransaction RelationalTransaction { set; }
    }
}
