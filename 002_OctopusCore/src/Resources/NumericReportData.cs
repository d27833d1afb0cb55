/*
 * Report data as optional labels and series, each series a label with an array of numbers.
 */
namespace Octopus.Core.Resources
{
    public class NumericReportData
    {
        public string[]? Labels { get; set; }

        public NumericReportSeries[] Series { get; set; }
    }

    public class NumericReportSeries
    {
        public string Label { get; set; }
        public double[] Data { get; set; }
    }
}
