/*
 * Returns one page of repositories found by an account search, plus the paging figures the caller
 * needs to request further pages.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.GitHub.MessageContracts
{
    public class SearchGitHubRepositoriesForAccountResponse
    {
        protected SearchGitHubRepositoriesForAccountResponse()
        {
        }

        /// <summary>
        /// The arguments take total results before the page count, unlike the property order, so
        /// positional callers must match this signature.
        /// </summary>
        public SearchGitHubRepositoriesForAccountResponse(
            IReadOnlyList<GitHubRepositoryResponse> repositories,
            int itemsPerPage,
            int totalResults,
            int numberOfPages)
        {
            this.Repositories = repositories;
            ItemsPerPage = itemsPerPage;
            TotalResults = totalResults;
            NumberOfPages = numberOfPages;
        }

        /// <summary>
        /// The protected setter means the list can only be set through the constructor or a derived
        /// type.
        /// </summary>
        [Required]
        public IReadOnlyList<GitHubRepositoryResponse> Repositories { get; protected set; }
        
        [Required]
        public int ItemsPerPage { get; set; }
        
        [Required]
        public int NumberOfPages { get; set; }
        
        [Required]
        public int TotalResults { get; set; }
    }
}
