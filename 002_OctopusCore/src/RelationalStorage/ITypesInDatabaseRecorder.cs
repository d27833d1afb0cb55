/*
 * Records the name of one type found in the database on each call.
 */
namespace Octopus.Core.RelationalStorage
{
    public interface ITypesInDatabaseRecorder
    {
        void Record(string typeInDatabase);
    }
}
