/*
 * Read-only snapshot of an Icon's id and colour, copied at construction for audit records.
 */
namespace Octopus.Core.Model.Icons
{
    public class IconAudit
    {
        public string? Id { get; }
        public string? Color { get; }
        public IconAudit(Icon input)
        {
            Id = input.Id;
            Color = input.Color;
        }
    }
}
