/*
 * A Swagger/OpenAPI parameter: its name, its location (In), its description and whether it is
 * required.
 */
namespace Octopus.Core.Resources.Swagger
{
    public interface IParameter
    {
        string Name { get; set; }

        string In { get; set; }

        string Description { get; set; }

        bool Required { get; set; }
    }
}
