using System;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Projects
{
    [GenerateIDeepCloneable, GenerateIEquatable]
    public abstract partial class PersistenceSettings
    {
        protected PersistenceSettings()
        {
        }

        /// <summary>
        /// The copy constructor the subclasses' own copy constructors build on; this class holds no
        /// state of its own to copy.
        /// </summary>
        protected PersistenceSettings(PersistenceSettings source)
        {
        }

        public abstract PersistenceSettingsType Type { get; }
    }

    public static class PersistenceSettingsExtensionMethods
    {
        public static bool HasRunbooksInGit(this PersistenceSettings persistenceSettings)
        {
            // Runbooks count as in Git only for Git settings with a conversion state. Any other
            // settings type, or a null state, gives false.
            return persistenceSettings is GitPersistenceSettings gitProjectSettings && 
                    gitProjectSettings.ConversionState != null &&
                    gitProjectSettings.ConversionState.RunbooksAreInGit;
        }
    }
}
