/*
 * Contract for the deprecated example command and its empty response. Both are marked Obsolete, so
 * code that references them gets compiler warnings. The protected parameterless constructor leaves
 * Name unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Deprecations.MessageContracts;

[MessageContract]
[Obsolete("ExampleDeprecatedCommand is obsolete. Please use XYZ instead.")]
public class ExampleDeprecatedCommand : ICommand<ExampleDeprecatedCommand, ExampleDeprecatedResponse>, ISystemScoped
{
    protected ExampleDeprecatedCommand()
    {
    }
    
    public ExampleDeprecatedCommand(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Required; this is the value logged when the deprecated call is allowed.
    /// </summary>
    [Required]
    public string Name { get; set; }
}

[MessageContract]
[Obsolete("ExampleDeprecatedCommand is obsolete. Please use XYZ instead.")]
public class ExampleDeprecatedResponse
{
}
