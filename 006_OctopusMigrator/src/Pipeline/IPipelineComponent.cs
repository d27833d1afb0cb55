namespace Octopus.Migrator.Pipeline
{
    /// <summary>
    /// A part of a pipeline: a producer that fills a pipeline buffer or a consumer that reads one.
    /// </summary>
    public interface IPipelineComponent
    {
    }
}
