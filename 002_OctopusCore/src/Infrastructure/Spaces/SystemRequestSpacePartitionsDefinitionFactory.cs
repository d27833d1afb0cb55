/*
 * Each call returns the system-only partitions definition, with no per-request input.
 */
using Octopus.Core.Spaces;

namespace Octopus.Core.Infrastructure.Spaces
{
	public class SystemRequestSpacePartitionsDefinitionFactory: ISpacePartitionsDefinitionFactory
	{
		public SpacePartitionsDefinition CreateDefinition()
		{
			return SpacePartitionsDefinition.SystemOnly();
		}
	}
}
