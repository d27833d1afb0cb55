using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Variables;

/// <summary>
/// Takes both the resource and the stored model so data integrity issues can be corrected against
/// what was saved.
/// </summary>
public interface IVariableRectifier
{
    /// <summary>
    /// Corrects data integrity issues associated to a <see cref="VariableSetResource" />.
    /// For example; <see cref="SensitiveValue" /> issues,
    /// i.e. some <see cref="SensitiveValue.HasValue" /> is <c>true</c>
    /// with a <c>null</c> <see cref="SensitiveValue.NewValue" />.
    /// </summary>
    Task Rectify(VariableSetResource resource, VariableSet model, CancellationToken cancellationToken);

    /// <summary>
    /// Corrects data integrity issues associated to a <see cref="VariableSetResource" />.
    /// For example; <see cref="SensitiveValue" /> issues,
    /// i.e. some <see cref="SensitiveValue.HasValue" /> is <c>true</c>
    /// with a <c>null</c> <see cref="SensitiveValue.NewValue" />.
    /// </summary>
    Task RectifyFromTuples((VariableSetResource Resource, VariableSet Model) variables, CancellationToken cancellationToken);
}
