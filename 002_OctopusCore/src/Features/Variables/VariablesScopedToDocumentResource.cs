/*
 * Holds a flag each for whether unauthorized project variables and library variable set variables
 * exist, plus a two-level string-keyed map ending in integers.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Variables
{
    public class VariablesScopedToDocumentResource
    {
        public VariablesScopedToDocumentResource(bool hasUnauthorizedProjectVariables, bool hasUnauthorizedLibraryVariableSetVariables, Dictionary<string, Dictionary<string, int>> variableMap)
        {
            HasUnauthorizedProjectVariables = hasUnauthorizedProjectVariables;
            HasUnauthorizedLibraryVariableSetVariables = hasUnauthorizedLibraryVariableSetVariables;
            // The map reference is stored as given, without copying or a null check.
            VariableMap = variableMap;
        }

        [Required]
        public bool HasUnauthorizedProjectVariables { get; set; }

        [Required]
        public bool HasUnauthorizedLibraryVariableSetVariables { get; set; }

        /// <summary>
        /// The Required attributes take effect only when a DataAnnotations validator runs.
        /// </summary>
        [Required]
        public Dictionary<string, Dictionary<string, int>> VariableMap { get; set; }
    }
}
