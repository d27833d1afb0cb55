namespace CalvaDor.MessageContracts.Features.Machines
{
    /// <summary>
    /// How the server reaches a deployment target: through one of the built-in agents or
    /// connections, a step package's own target kind, or not at all (cloud regions).
    /// </summary>
    public enum CommunicationStyle
    {
        None,
        TentaclePassive,
        TentacleActive,
        Ssh,
        OfflineDrop,
        AzureWebApp,
        Ftp,
        AzureCloudService,
        AzureServiceFabricCluster,
        Kubernetes,
        KubernetesTentacle,
        KubernetesAgent,
        AwsEcsCluster,
        CloudRegion,
        StepPackage,
        PolyglotTool
    }
}
