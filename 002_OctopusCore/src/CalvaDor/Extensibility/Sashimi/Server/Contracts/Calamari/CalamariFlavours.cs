namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;

/// <summary>
/// The builds of the deployment tool that steps run their commands with. The standard build is the
/// "Calamari" package (its platform builds are "Calamari.win-x64", "Calamari.linux-x64", ...); the
/// legacy build is named like the other Calamari packages ("Calamari.Cloud", "Calamari.Azure").
/// </summary>
public static class CalamariFlavours
{
    public static readonly CalamariFlavour CalamariStandard = new("Calamari");

    public static readonly CalamariFlavour CalamariLegacy = new("Calamari.Legacy");
}
