/*
 * Gives a type a readable and writable Description string.
 */
namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IHaveDescription
    {
        string Description { get; set; }
    }
}
