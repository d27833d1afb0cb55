using Octopus.Git;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git;

public static class WildcardBranchNamePatternEvaluator
{
    /// <summary>
    /// Wildcard match over the branch's short name: '?' matches exactly one character, '*' matches
    /// any run including empty, and all other characters match literally and case-sensitively.
    /// dpTable[i, j] is true when the first i name characters match the first j pattern characters.
    /// </summary>
    public static bool IsMatch(BranchNamePattern pattern, GitBranch branch)
    {
        var branchNameChars = branch.ToShortName().ToCharArray();
        var wildcardPatternChars = pattern.Value.ToCharArray();

        // Consecutive stars match the same as one, so collapsing them shrinks the table without
        // changing the result.
        wildcardPatternChars = CollapseMultipleStars(wildcardPatternChars);

        // Create a DP table with an empty pattern sequence and an empty input sequence set to true
        var dpTable = new bool[branchNameChars.Length + 1, wildcardPatternChars.Length + 1];

        // If the first pattern character is a star bump it up one cell to account for the start star pattern
        if (wildcardPatternChars.Length > 0 && wildcardPatternChars[0] == '*')
        {
            // A leading star can match an empty prefix. Only one star is handled here, which is
            // enough because runs of stars were collapsed above.
            dpTable[0, 1] = true;
        }

        // Required per DP algorithm: values at [0,0], [i,0], and [0,j] to be true, (i=0, j=0)
        // The [0,0] value is true because an empty pattern matches an empty input
        // The [0,j] is the answer to the main problem if the input sequence is empty.
        // [i,0] cant be true because we cant have a non-empty input that is matched by an empty sequence of pattern characters.
        dpTable[0, 0] = true;

        // Go through every cell of the input sequences row by row
        for (var i = 1; i < branchNameChars.Length + 1; i++)
        {
            // We can is a row by row fashion. We use row [i-1] to find row [i].
            for (var j = 1; j < wildcardPatternChars.Length + 1; j++)
            {
                // A literal '*' in the branch name also takes this branch when it meets a pattern
                // star, consuming exactly one character.
                if (wildcardPatternChars[j - 1] == '?' || branchNameChars[i - 1] == wildcardPatternChars[j - 1])
                {
                    // If the characters match then look diagonally up-left using [i-1,j-1]
                    // Let the ? have its effect here as well
                    dpTable[i, j] = dpTable[i - 1, j - 1];
                }
                else if (wildcardPatternChars[j - 1] == '*')
                {
                    // Take the maximal lookback- diagonal or upper cell using [i-1,j] and [i,j-1]
                    dpTable[i, j] = dpTable[i - 1, j] || dpTable[i, j - 1];
                }
            }
        }

        return dpTable[branchNameChars.Length, wildcardPatternChars.Length];
    }

    static char[] CollapseMultipleStars(IEnumerable<char> chars)
    {
        var builder = new List<char>();

        var lastCharWasStar = false;

        foreach (var c in chars)
        {
            if (c == '*')
            {
                if (lastCharWasStar) continue; // We just collapse all multiple stars down to simple wild cards
                builder.Add(c); // Add the star to the list
                lastCharWasStar = true;
            }
            else
            {
                builder.Add(c); // Add the non star character to the list
                lastCharWasStar = false;
            }
        }

        return builder.ToArray();
    }
}
