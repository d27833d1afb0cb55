using FluentValidation;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.TinyTypes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Validation;

/// <summary>
/// A permission check on an id that refers to an existing document: the caller must be allowed to
/// view that document. An id that refers to no document passes, because existence is checked by
/// its own rule.
/// </summary>
public abstract class PermissionCheckUsingExistingId<TId> where TId : IIdTinyType
{
    public abstract bool CanView(IOctopusQueryExecutor queryExecutor, TId id);

    /// <summary>
    /// The document is read without scoping, so one the caller cannot see is found and then refused
    /// by the access checker rather than passing as missing.
    /// </summary>
    protected static bool CanViewExisting<TDocument>(IOctopusQueryExecutor queryExecutor, TDocument? document) where TDocument : class
        => document is null || queryExecutor.GetAccessChecker<TDocument>().CanView(document).IsAllowed;
}

public sealed class PermissionCheckUsingExistingProjectId : PermissionCheckUsingExistingId<ProjectId>
{
    /// <summary>
    /// Checks the project alone, with no tenant to narrow the check.
    /// </summary>
    public static readonly PermissionCheckUsingExistingProjectId NoTenantContext = new();

    PermissionCheckUsingExistingProjectId()
    {
    }

    public override bool CanView(IOctopusQueryExecutor queryExecutor, ProjectId id)
    {
        var project = queryExecutor.WithoutScoping("The access checker below decides whether the caller may view the project.")
            .Query<Project>()
            .FirstOrDefault(p => p.Id == id.Value);
        return CanViewExisting(queryExecutor, project);
    }
}

public sealed class PermissionCheckUsingExistingChannelId : PermissionCheckUsingExistingId<ChannelId>
{
    public static readonly PermissionCheckUsingExistingChannelId Instance = new();

    PermissionCheckUsingExistingChannelId()
    {
    }

    public override bool CanView(IOctopusQueryExecutor queryExecutor, ChannelId id)
    {
        var channel = queryExecutor.WithoutScoping("The access checker below decides whether the caller may view the channel.")
            .Query<Channel>()
            .FirstOrDefault(c => c.Id == id.Value);
        return CanViewExisting(queryExecutor, channel);
    }
}

public static class PermissionCheckUsingExistingIdExtensionMethods
{
    /// <summary>
    /// The id must be a valid id of at most maxLength characters, and the caller must be allowed
    /// to view the document it refers to.
    /// </summary>
    public static IRuleBuilderOptions<T, TId> MustBeAValidId<T, TId>(this IRuleBuilder<T, TId> ruleBuilder,
        PermissionCheckUsingExistingId<TId> permissionCheck,
        IOctopusQueryExecutor queryExecutor,
        int maxLength = 50) where TId : IIdTinyType
    {
        return ValidationExtensionMethods.MustBeAValidId<T, TId>(ruleBuilder, maxLength)
            .Must(id => id is null || permissionCheck.CanView(queryExecutor, id))
            .WithMessage("You do not have permission to view {PropertyName} '{PropertyValue}'.");
    }
}
