/*
 * Renders a report as plain text. A fixed header with the generation time and its UTC offset comes
 * first. Each section then gets a bracketed title, one "name: value" line per field and a blank
 * separator line. The final TrimEnd drops the last separator.
 */
using System.Text;
using Fensara.SpecChecker.Models;

namespace Fensara.SpecChecker.Services
{
    public static class ReportFormatter
    {
        public static string Format(HardwareReport report)
        {
            var builder = new StringBuilder();
            builder.AppendLine("예시컴퓨터 PC 사양 확인");
            builder.AppendLine("홈페이지: https://pcstore.example");
            builder.AppendLine($"생성일시: {report.GeneratedAt:yyyy-MM-dd HH:mm:ss zzz}");
            builder.AppendLine();

            foreach (var section in report.Sections)
            {
                builder.AppendLine($"[{section.Title}]");

                foreach (var field in section.Fields)
                {
                    builder.AppendLine($"{field.Name}: {field.Value}");
                }

                builder.AppendLine();
            }

            return builder.ToString().TrimEnd();
        }
    }
}
