/*
 * Declares a parameterless check of restrictions that returns nothing.
 */
namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public interface IRestrictionsValidator
    {
        void ValidateRestrictions();
    }
}
