namespace Octopus.Core.Infrastructure.UnitsOfWork;

/// <summary>
/// An executor whose scopes act as the principal it was made for
/// (IPrincipalScopedUnitOfWorkExecutorProvider.GetExecutor).
/// </summary>
public interface IPrincipalScopedUnitOfWorkExecutor : IUnitOfWorkExecutor
{
}
