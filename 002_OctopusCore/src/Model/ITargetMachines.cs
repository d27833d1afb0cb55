/*
 * Exposes the role references used to choose destination machines.
 */
namespace Octopus.Core.Model
{
	public interface ITargetMachines
	{
		DocumentReferenceCollection DestinationRoles { get; }
	}
}
