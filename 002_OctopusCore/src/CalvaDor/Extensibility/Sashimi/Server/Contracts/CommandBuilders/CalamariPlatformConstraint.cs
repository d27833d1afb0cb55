namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// Which platforms (runtime ids such as "win-x64") a deployment tool command may run on.
/// </summary>
public abstract class CalamariPlatformConstraint
{
}

/// <summary>
/// The command runs on every platform.
/// </summary>
public class CalamariNoPlatformConstraint : CalamariPlatformConstraint
{
}

/// <summary>
/// The command runs only on the platforms named.
/// </summary>
public class CalamariRestrictToPlatformConstraint : CalamariPlatformConstraint
{
    public CalamariRestrictToPlatformConstraint(params string[] platforms)
    {
        Platforms = platforms;
    }

    public string[] Platforms { get; }
}

/// <summary>
/// The command runs on every platform but the ones named.
/// </summary>
public class CalamariExcludePlatformsConstraint : CalamariPlatformConstraint
{
    public CalamariExcludePlatformsConstraint(params string[] platforms)
    {
        Platforms = platforms;
    }

    public string[] Platforms { get; }
}
