/*
 * Defines the GitHub app message contracts. There are case-insensitive string id types with
 * extension methods that turn blank strings into null, and a set of connection status names. There
 * are commands and responses for installation callbacks, for modifying, recovering and refreshing
 * connections, for refreshing the app user and for resetting the registration. There are also
 * repository result shapes and a paginated repository search request. Commands and requests
 * declare their response type through the generic interface and mark themselves system- or
 * space-scoped. The protected parameterless constructors serve serialization, and the value
 * constructors are for code that builds the messages.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using Octopus.TinyTypes;
using CalvaDor.MessageContracts.Features.Spaces;
using System.Collections.Generic;

namespace Octopus.Core.Features.GitHub.MessageContracts
{
    /// <summary>
    /// Wraps a registration id string in its own type, so it can't be passed where another id type
    /// is expected.
    /// </summary>
    public class GitHubAppRegistrationId : CaseInsensitiveStringTinyType
    {
        public GitHubAppRegistrationId(string value) : base(value)
        {
        }
    }
    
    public static class GitHubInstanceRegistrationIdExtensionMethods
    {
        /// <summary>
        /// Null, empty or whitespace-only input yields null, so "  " maps to null while "abc"
        /// becomes a wrapped id.
        /// </summary>
        [return: NotNullIfNotNull(nameof(value))]
        public static GitHubAppRegistrationId? ToGitHubAppRegistrationId(this string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : new GitHubAppRegistrationId(value);
        }
    }
    
    /// <summary>
    /// Wraps an app installation id in its own type, kept apart from registration and token ids.
    /// </summary>
    public class GitHubAppInstallationId : CaseInsensitiveStringTinyType
    {
        public GitHubAppInstallationId(string value) : base(value)
        {
        }
    }

    public static class GitHubAppInstallationIdExtensionMethods
    {
        /// <summary>
        /// Follows the same blank-to-null rule as the registration id conversion; for example, an
        /// empty string returns null rather than an id.
        /// </summary>
        [return: NotNullIfNotNull(nameof(value))]
        public static GitHubAppInstallationId? ToGitHubAppInstallationId(this string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : new GitHubAppInstallationId(value);
        }
    }
    
    /// <summary>
    /// Wraps an app token id in its own type, kept apart from the other GitHub id types.
    /// </summary>
    public class GitHubAppTokenId : CaseInsensitiveStringTinyType
    {
        public GitHubAppTokenId(string value) : base(value)
        {
        }
    }

    public static class GitHubAppTokenIdExtensionMethods
    {
        /// <summary>
        /// Blank input again maps to null; any other text, including text with surrounding spaces,
        /// is passed to the constructor as is.
        /// </summary>
        [return: NotNullIfNotNull(nameof(value))]
        public static GitHubAppTokenId? ToGitHubAppTokenId(this string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : new GitHubAppTokenId(value);
        }
    }

    /// <summary>
    /// Status names for GitHub connections, held as plain strings and internal to this assembly.
    /// They are static readonly rather than const, so other code reads the values at run time
    /// instead of copying them in at compile time.
    /// </summary>
    internal static class GitHubConnectionStatus
    {
        public static readonly string Connected = "Connected";
        public static readonly string Suspended = "Suspended";
        public static readonly string Disconnected = "Disconnected";
        
        /// <summary>
        /// Used for connections where GitHub no longer reports a matching installation
        /// </summary>
        public static readonly string Missing = "Missing";
    }
    
    /// <summary>
    /// A system-scoped command carrying a required redirect URI, plus an optional installation_id
    /// property that any code can set.
    /// </summary>
    [MessageContract]
    public class GitHubAppInstallationUpdatedCommand : ICommand<GitHubAppInstallationUpdatedCommand, GitHubAppInstallationUpdatedResponse>, ISystemScoped
    {
        /// <summary>
        /// Defaults to empty, so the property is non-null even when the serialization constructor
        /// is used.
        /// </summary>
        [Required]
        public string RedirectUri { get; protected set; } = string.Empty;
        
        protected GitHubAppInstallationUpdatedCommand() { }
        
        public GitHubAppInstallationUpdatedCommand(string redirectUri)
        {
            RedirectUri = redirectUri;
        }

        /// <summary>
        /// Tenant installations that have been successfully configured to to permit
        /// access to the requested repositories using the GitHub app installation
        /// is returned here. If the callback is part of an initial installing flow
        /// this parameter is required.
        /// </summary>
        [Optional]
        public string? installation_id { get; set; }
    }

    /// <summary>
    /// A response carrying a redirect URI, with the same empty default and constructor pattern as
    /// the command.
    /// </summary>
    [MessageContract]
    public class GitHubAppInstallationUpdatedResponse
    {
        [Required]
        public string RedirectUri { get; protected set; } = string.Empty;
        
        protected GitHubAppInstallationUpdatedResponse() { }
        
        public GitHubAppInstallationUpdatedResponse(string redirectUri)
        {
            RedirectUri = redirectUri;
        }
    }
    
    /// <summary>
    /// A space-scoped command naming a connection and a list of repository ids. SpaceId and
    /// RepositoryIds have public setters, while Id can only be set from within the class or its
    /// subclasses.
    /// </summary>
    [MessageContract]
    public class ModifyGitHubAppConnectionCommand : ICommand<ModifyGitHubAppConnectionCommand, ModifyGitHubAppConnectionResponse>, ISpaceScoped
    {
        /// <summary>
        /// For serialization only. Use the constructor with values to construct the model.
        /// </summary>
        protected ModifyGitHubAppConnectionCommand() { }

        public ModifyGitHubAppConnectionCommand(SpaceId spaceId, GitHubAppConnectionId id, IReadOnlyList<string> repositoryIds)
        {
            SpaceId = spaceId;
            Id = id;
            RepositoryIds = repositoryIds;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; }
        
        [Required]
        public GitHubAppConnectionId Id { get; protected set; }
        
        [Required]
        public IReadOnlyList<string> RepositoryIds { get; set; }
    }
    
    /// <summary>
    /// Carries no data.
    /// </summary>
    [MessageContract]
    public class ModifyGitHubAppConnectionResponse
    {
        public ModifyGitHubAppConnectionResponse() { }
    }
    
    /// <summary>
    /// Has the same shape as the modify command: a space, a connection id and repository ids, with
    /// the id settable only from within the class hierarchy.
    /// </summary>
    [MessageContract]
    public class RecoverGitHubAppConnectionCommand : ICommand<RecoverGitHubAppConnectionCommand, RecoverGitHubAppConnectionResponse>, ISpaceScoped
    {
        /// <summary>
        /// For serialization only. Use the constructor with values to construct the model.
        /// </summary>
        protected RecoverGitHubAppConnectionCommand() { }

        public RecoverGitHubAppConnectionCommand(SpaceId spaceId, GitHubAppConnectionId id, IReadOnlyList<string> repositoryIds)
        {
            SpaceId = spaceId;
            Id = id;
            RepositoryIds = repositoryIds;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; }
        
        [Required]
        public GitHubAppConnectionId Id { get; protected set; }
        
        [Required]
        public IReadOnlyList<string> RepositoryIds { get; set; }
    }
    
    [MessageContract]
    public class RecoverGitHubAppConnectionResponse
    {
        public RecoverGitHubAppConnectionResponse() { }
    }

    /// <summary>
    /// Identifies one connection within a space; unlike the modify and recover commands, both
    /// properties here have protected setters.
    /// </summary>
    [MessageContract]
    public class RefreshGitHubAppConnectionByIdCommand : ICommand<RefreshGitHubAppConnectionByIdCommand, RefreshGitHubAppConnectionByIdResponse>, ISpaceScoped
    {
        /// <summary>
        /// For serialization only. Use the constructor with values to construct the model.
        /// </summary>
        protected RefreshGitHubAppConnectionByIdCommand() { }

        public RefreshGitHubAppConnectionByIdCommand(SpaceId spaceId, GitHubAppConnectionId id)
        {
            SpaceId = spaceId;
            Id = id;
        }
        
        [Required]
        public SpaceId SpaceId { get; protected set; }
        
        [Required]
        public GitHubAppConnectionId Id { get; protected set; }
    }
    
    [MessageContract]
    public class RefreshGitHubAppConnectionByIdResponse
    {
        public RefreshGitHubAppConnectionByIdResponse() { }
    }
    
    /// <summary>
    /// A system-scoped command with no parameters, so its public parameterless constructor is the
    /// only one.
    /// </summary>
    [MessageContract]
    public class RefreshGitHubAppUserCommand : ICommand<RefreshGitHubAppUserCommand, RefreshGitHubAppUserResponse>, ISystemScoped
    {
        public RefreshGitHubAppUserCommand() { }
    }
    
    [MessageContract]
    public class RefreshGitHubAppUserResponse
    {
        public RefreshGitHubAppUserResponse() { }
    }

    /// <summary>
    /// A system-scoped, parameterless command paired with an empty response.
    /// </summary>
    [MessageContract]
    public class ResetGitHubAppRegistrationCommand : ICommand<ResetGitHubAppRegistrationCommand, ResetGitHubAppRegistrationResponse>, ISystemScoped
    {
        public ResetGitHubAppRegistrationCommand() { }
    }
    
    [MessageContract]
    public class ResetGitHubAppRegistrationResponse
    {
        public ResetGitHubAppRegistrationResponse() { }
    }

    /// <summary>
    /// A repository result shape. The first six properties have protected setters, while GitUrl and
    /// DefaultBranch are get-only and can only be set by the constructor.
    /// </summary>
    public class GitHubRepositoryResponse
    {
        public GitHubRepositoryResponse(
            string repositoryId,
            string repositoryName,
            bool isAdmin,
            bool isPrivate,
            string visibility,
            string language,
            string gitUrl,
            string defaultBranch)
        {
            RepositoryId = repositoryId;
            RepositoryName = repositoryName;
            IsAdmin = isAdmin;
            IsPrivate = isPrivate;
            Visibility = visibility;
            Language = language;
            GitUrl = gitUrl;
            DefaultBranch = defaultBranch;
        }
        
        public string RepositoryId { get; protected set; }
        
        public string RepositoryName { get; protected set; }
        
        public bool IsAdmin { get; protected set; }
        
        public bool IsPrivate { get; protected set; }
        
        public string Visibility { get; protected set; }
        
        public string Language { get; protected set; }

        /// <summary>
        /// This is the Git URL for the repository.
        /// </summary>
        public string GitUrl { get; }

        public string DefaultBranch { get; }
    }
    
    /// <summary>
    /// A reduced repository shape holding just an id and a name.
    /// </summary>
    public class GitHubUnknownRepositoryResponse
    {
        public GitHubUnknownRepositoryResponse(string repositoryId, string repositoryName)
        {
            RepositoryId = repositoryId;
            RepositoryName = repositoryName;
        }
        
        public string RepositoryId { get; protected set; }
        
        public string RepositoryName { get; protected set; }
    }
    
    /// <summary>
    /// A system-scoped paginated search for repositories under an account name, answered with a
    /// paginated collection of repository responses.
    /// </summary>
    [MessageContract]
    public class SearchGitHubRepositoriesForAccountRequest : IRequest<SearchGitHubRepositoriesForAccountRequest, PaginatedCollection<GitHubRepositoryResponse>>, ISystemScoped
    {
        /// <summary>
        /// For serialization only. Use the constructor with values to construct the model.
        /// </summary>
        protected SearchGitHubRepositoriesForAccountRequest()
        {
        }

        public SearchGitHubRepositoriesForAccountRequest(string accountName, int skip, int take)
        {
            AccountName = accountName;
            Skip = skip;
            Take = take;
        }

        /// <summary>
        /// Unlike Keyword it has no initializer, so only the value constructor or a setter gives it
        /// a value.
        /// </summary>
        [Required] 
        public string AccountName { get; set; }
        
        /// <summary>
        /// Skip and Take are checked by the pagination attributes; for example, skip 20 with take
        /// 10 asks for the third page of ten.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Required]
        public int Skip { get; set; }
        
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Required]
        public int Take { get; set; }
        
        /// <summary>
        /// An optional filter that defaults to empty; neither constructor sets it, so callers
        /// assign it after construction.
        /// </summary>
        [Optional]
        public string Keyword { get; set; } = string.Empty; 
    }
}
