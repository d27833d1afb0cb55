namespace CalvaDor.Orchestration.Targets.Common
{
    /// <summary>
    /// Archive format for bundled package streams; Zip is the default where it is used.
    /// </summary>
    public enum CompressionType
    {
        Zip,
        TarGz,
        Tar = TarGz
    }
}
