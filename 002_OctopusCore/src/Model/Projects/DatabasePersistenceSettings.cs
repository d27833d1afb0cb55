/*
 * Persistence settings subtype with a deep clone that copies the base settings through the base
 * copy constructor and then its own Type.
 */
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects
{
    [GenerateIDeepCloneable]
    public partial class DatabasePersistenceSettings : PersistenceSettings
    {
        public DatabasePersistenceSettings()
        {
        }

        /// <summary>
        /// Type is a get-only auto-property, so it can be assigned only here in a constructor.
        /// </summary>
        protected DatabasePersistenceSettings(DatabasePersistenceSettings source) : base(source)
        {
            Type = source.Type;
        }

        public override PersistenceSettingsType Type { get; }

        /// <summary>
        /// Returns the derived type, so callers of the clone do not need a cast.
        /// </summary>
        public override DatabasePersistenceSettings DeepClone()
        {
            return new DatabasePersistenceSettings(this);
        }
    }
}
