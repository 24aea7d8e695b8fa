/*
 * Builds a one-line summary of labelled values for CPU, RAM, storage, GPU and OS, joined by a
 * spaced bar. Each value is the section's first field, except RAM, which prefers the
 * total-capacity field and falls back to the first field when that is absent.
 */
using System.Linq;
using Fensara.SpecChecker.Models;

namespace Fensara.SpecChecker.Services
{
    public static class ReportSummaryBuilder
    {
        public static string Build(HardwareReport report)
        {
            var parts = new[]
            {
                "CPU " + FirstValue(report.Cpu),
                "RAM " + FindValue(report.Memory, "총 용량"),
                "저장장치 " + FirstValue(report.Storage),
                "GPU " + FirstValue(report.Graphics),
                "OS " + FirstValue(report.OperatingSystem),
            };

            // A part whose value came back empty ends with the space after its label, so this
            // filter removes it rather than showing a bare label.
            return string.Join("  |  ", parts.Where(item => !item.EndsWith(" ", System.StringComparison.Ordinal)));
        }

        private static string FirstValue(HardwareSection section)
        {
            return section.Fields.FirstOrDefault()?.Value ?? "";
        }

        private static string FindValue(HardwareSection section, string name)
        {
            return section.Fields.FirstOrDefault(field => field.Name == name)?.Value ?? FirstValue(section);
        }
    }
}
