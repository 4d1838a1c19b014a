/*
 * Turns an elevation report into window text: four counters, then a skipped-rooms section and a
 * warnings section, each printed only when it has entries, with one bullet per entry.
 */
using System.Text;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Services.RoomElevations
{
    /// <summary>Отчет о развертках текстом для окна.</summary>
    public sealed class ReportService : IReportService
    {
        public string Format(ElevationReport report)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Обработано: {report.RoomsProcessed}");
            sb.AppendLine($"Пропущено: {report.RoomsSkipped}");
            sb.AppendLine($"Создано видов: {report.ViewsCreated}");
            sb.AppendLine($"Размещено на листах: {report.ViewsPlacedOnSheet}");

            if (report.Skipped.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Пропуски:");
                foreach (var entry in report.Skipped)
                {
                    // When a skip has no message, its reason's enum name is shown instead.
                    var text = string.IsNullOrEmpty(entry.Message) ? entry.Reason.ToString() : entry.Message;
                    sb.AppendLine($"• {entry.RoomRef}: {text}");
                }
            }

            if (report.Warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Предупреждения:");
                foreach (var warning in report.Warnings)
                {
                    sb.AppendLine($"• {warning}");
                }
            }

            // TrimEnd removes the line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
