using System.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model
{
	/// <summary>
	/// Implemented by entities that have some space support
	/// </summary>
	public interface IMayHaveSpace
	{
		/// <summary>
		/// Shown in the debugger display for implementers.
		/// </summary>
		SpaceId SpaceId { get; }
	}
}
