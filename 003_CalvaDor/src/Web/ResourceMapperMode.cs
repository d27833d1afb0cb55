/*
 * The two resource mapping modes: a simple form and a detailed form.
 */
namespace CalvaDor.Web
{
    public enum ResourceMapperMode
    {
        Simple,
        Detailed
    }
}
