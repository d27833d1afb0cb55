/*
 * Lets an implementing type receive a single arguments string through a settable property.
 */
namespace CalvaDor.Tasks
{
    public interface IAcceptArguments
    {
        string Arguments { get; set; }
    }
}
