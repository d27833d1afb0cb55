/*
 * Exposes the environment references that an item is aimed at.
 */
namespace Octopus.Core.Model
{
	public interface ITargetEnvironments
	{
		DocumentReferenceCollection Environments { get; }
	}
}
