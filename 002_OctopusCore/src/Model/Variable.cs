/*
 * A named string value that can be scoped by environment, step, role and machine, and gets a fresh
 * GUID id at construction.
 */
using System;
using Octopus.Shared;
using Octopus.Shared.Contracts;

namespace Octopus.Core.Model
{
	public class Variable
	{
		public Variable(string name, string value)
		{
			Guard.ArgumentNotNullOrEmpty(name, "name");
			Name = name;
			// A null value is stored as an empty string.
			Value = value ?? string.Empty;
			Id = Guid.NewGuid().ToString();
		}

		public string Id { get; set; }
		public string Name { get; set; }
		public string Value { get; set; }

		public string EnvironmentId { get; set; }
		public string StepId { get; set; }
		public string Role { get; set; }
		public string MachineId { get; set; }

		public Variable Duplicate()
		{
			// The copy gets a new Id from the constructor but keeps every scope field.
			return new Variable(Name, Value)
			{
			    EnvironmentId = EnvironmentId,
			    StepId = StepId,
			    Role = Role,
			    MachineId = MachineId
			};
		}
	}
}
