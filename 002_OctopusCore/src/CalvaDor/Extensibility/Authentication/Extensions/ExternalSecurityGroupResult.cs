namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// The security groups one provider found for a search.
/// </summary>
public class ExternalSecurityGroupResult
{
    public ExternalSecurityGroupResult(ExternalSecurityGroup[] groups)
    {
        Groups = groups;
    }

    public ExternalSecurityGroup[] Groups { get; }
}
