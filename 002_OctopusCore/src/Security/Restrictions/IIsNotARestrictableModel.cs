using System;

namespace Octopus.Core.Security.Restrictions
{
    /// <summary>
    /// Used to protect accidentally leaving out a restriction.
    /// This is to be used like a test, where a model can exmpt its self from explicit restriction
    /// The test verifies we have explicit restrictions or exemptions for standard octopus models
    /// Additionally, it verifies that all required restrictions exist:
    /// - CanCreate
    /// - CanDelete
    /// - CanDeleteDocumentType
    /// - CanUpdate
    /// - CanView
    /// - CanViewDocumentType
    /// </summary>
    public interface IIsNotARestrictableModel : IRestrictionDefinition
    {
        /// <summary>
        /// The model type that is exempted from explicit restriction.
        /// </summary>
        Type ModelType { get; }
    }
}
