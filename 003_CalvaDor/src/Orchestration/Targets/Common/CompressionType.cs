namespace CalvaDor.Orchestration.Targets.Common
{
    /// <summary>
    /// Archive format for bundled package streams; Zip is the default where it is used. None is a zip
    /// whose entries are stored without compression, for targets that hand the file on as it is.
    /// </summary>
    public enum CompressionType
    {
        Zip,
        TarGz,
        Tar = TarGz,
        None
    }
}
