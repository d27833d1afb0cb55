/*
 * Describes a defect as a description and a status, plus an exception type with no members of its
 * own.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Projects
{
    public class Defect
    {
        /// <summary>
        /// Marked so Newtonsoft builds the object with this constructor and then fills both
        /// properties from JSON.
        /// </summary>
        [JsonConstructor]
        public Defect()
        {
        }
        
        public Defect(string description, DefectStatus status)
        {
            Description = description;
            Status = status;
        }
        
        public string Description { get; set; }
        
        public DefectStatus Status { get; set; }
    }

    public class DefectAlreadyResolvedException : Exception
    {
    }
}
