/*
 * Pairs a referenced Id with the property name that supplied it; IdExistenceChecker's default
 * error text uses both.
 */
namespace Octopus.Core.Model
{
    public class NamedId
    {
        public string PropertyName { get; set; }
        public string Id { get; set; }
    }
}
