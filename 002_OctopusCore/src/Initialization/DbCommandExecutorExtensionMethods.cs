/*
 * Reads the Id of the space flagged IsDefault through a command executor and converts that string
 * to a SpaceId.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Initialization
{
    public static class DbCommandExecutorExtensionMethods
    {
        public static SpaceId GetDefaultSpaceId(this IDbCommandExecutor commandExecutor)
        {
            return commandExecutor.ExecuteScalar<string>("SELECT [Id] FROM [dbo].[Space] WHERE IsDefault = 1")!.ToSpaceId();
        }
    }
}
