/*
 * Runs a caller's async work inside an IUnitOfWork. The unit is named and the work runs; Complete
 * is called on success, or Abandon on any exception before it is rethrown. Four overloads cover
 * work with or without a result, and with or without the token passed in. ForSpace adds a
 * single-space definition to a system-scoped executor.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Infrastructure.UnitsOfWork
{
    public static class UnitOfWorkExtensionMethods
    {
        /// <summary>
        /// With no name given, CallerMemberName fills in the calling method's name, which SetName
        /// stores before the work starts.
        /// </summary>
        public static async Task<T> Do<T>(this IUnitOfWork unitOfWork, Func<Task<T>> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
        {
            unitOfWork.SetName(name);

            T results;
            try
            {
                results = await action();
                // Complete sits inside the try, so a failure while completing also leads to
                // Abandon.
                await unitOfWork.Complete(cancellationToken);
            }
            catch (Exception)
            {
                // Cancellation exceptions land here too; the bare throw keeps the original stack
                // trace after abandoning.
                await unitOfWork.Abandon(cancellationToken);
                throw;
            }

            return results;
        }

        public static async Task<T> Do<T>(this IUnitOfWork unitOfWork, 
            Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
        {
            unitOfWork.SetName(name);

            T results;
            try
            {
                // The same token goes to both the action and Complete.
                results = await action(cancellationToken);
                await unitOfWork.Complete(cancellationToken);
            }
            catch (Exception)
            {
                await unitOfWork.Abandon(cancellationToken);
                throw;
            }

            return results;
        }

        public static async Task Do(this IUnitOfWork unitOfWork, Func<Task> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
        {
            unitOfWork.SetName(name);

            try
            {
                await action();
                await unitOfWork.Complete(cancellationToken);
            }
            catch (Exception)
            {
                await unitOfWork.Abandon(cancellationToken);
                throw;
            }
        }

        public static async Task Do(this IUnitOfWork unitOfWork, 
            Func<CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
        {
            unitOfWork.SetName(name);

            try
            {
                await action(cancellationToken);
                await unitOfWork.Complete(cancellationToken);
            }
            catch (Exception)
            {
                await unitOfWork.Abandon(cancellationToken);
                throw;
            }
        }

        public static ISystemScopedUnitOfWorkExecutor ForSpace(this ISystemScopedUnitOfWorkExecutor executor,
            SpaceId spaceId)
        {
            // An executor built this way resolves SpacePartitionsDefinition as that one space,
            // through the extra registration given to WithAdditionalConfiguration.
            return executor.WithAdditionalConfiguration(builder =>
            {
                builder.Register(_ => SpacePartitionsDefinition.SpecificSpace(spaceId))
                    .As<SpacePartitionsDefinition>();
            });
        }
    }
}
