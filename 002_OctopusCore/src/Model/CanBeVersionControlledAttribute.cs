using System;

namespace Octopus.Core.Model;

/// <summary>
/// Indicators whether an calvador resource (eg: a project or library variable sets)
/// can be stored in version control.
/// </summary>
public sealed class CanBeVersionControlledAttribute : Attribute
{
	/// <summary>
	/// No file name given: FileName stays null and the caller chooses the file.
	/// </summary>
	public CanBeVersionControlledAttribute() : this(null)
	{
        // default
	}

	public CanBeVersionControlledAttribute(string fileName)
	{
		FileName = fileName;
	}

	public string FileName { get; }
}
