/*
 * Describes an ad hoc script run: the script text and syntax, the environment, machine and role
 * ids that pick its targets, a timeout, and optional properties and action template id.
 * CreateMachineCriteria turns the three id collections into one machine criteria for the
 * controller's machine lookup.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Nevermore;
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Versioning;

namespace CalvaDor.Orchestration.ScriptConsole
{
    public class ScriptTaskArguments
    {
        /// <summary>
        /// Every new instance starts with this 20 minute timeout; callers may overwrite
        /// TentacleTimeout afterwards.
        /// </summary>
        static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(value: 20);

        public ScriptTaskArguments(string scriptBody, ScriptSyntax syntax)
        {
            ScriptBody = scriptBody;
            Syntax = syntax;
            TentacleTimeout = DefaultTimeout;
        }

        public string ScriptBody { get; }
        public ScriptSyntax Syntax { get; }
        public ReferenceCollection EnvironmentIds { get; } = new ReferenceCollection();
        public ReferenceCollection MachineIds { get; } = new ReferenceCollection();
        public ReferenceCollection TargetRoles { get; } = new ReferenceCollection();
        public TimeSpan TentacleTimeout { get; set; }

        //dictionary of variables that are passed into the script
        public Core.Model.PropertiesDictionary Properties { get; set; }
        
        //the octopus action template ID
        public string ActionTemplateId { get; set; }
        
        public IMachineCriteria CreateMachineCriteria()
        {
            // Chains the environment, machine and role filters onto one criteria, in that order,
            // passing each collection as it stands.
            return new MachineCriteria().LimitByEnvironmentsUnlessEmpty(EnvironmentIds)
                .LimitByIncludedMachinesUnlessEmpty(MachineIds)
                .LimitByRolesUnlessEmpty(TargetRoles);
        }
    }
}
