/*
 * Wraps room and element data as display rows for a list with a plan preview, turning counts into
 * short Russian captions and into the number of views each row would yield. RoomRowViewModel also
 * holds an editable manual start point. Recompute passes that point to the room's contour preview,
 * then bumps Revision so bound views redraw.
 */
using System.Linq;
using LorroFen.Commands.AR;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;
using LorroFen.Services.RoomElevations;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.RoomElevations
{
    /// <summary>
    /// Строка помещения: текст, признаки, <see cref="Contour"/> для плана.
    /// </summary>
    public sealed partial class RoomRowViewModel : ObservableObject
    {
        /// <summary>
        /// Seeded from the room data in the constructor; a new value reaches the contour only on
        /// the next Recompute call.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsManual))]
        private Vec2? _manualStart;

        /// <summary>
        /// Incremented on every Recompute, even when there is no contour, so bindings can react
        /// although Contour keeps returning the same object.
        /// </summary>
        [ObservableProperty]
        private int _revision;

        public RoomRowViewModel(RoomInfo info)
        {
            Info = info;
            _manualStart = info.ManualStart;
        }

        public RoomInfo Info { get; }

        public RoomRefItem Ref => Info.Ref;
        public string Title => (Info.Number + " " + Info.Name).Trim();
        public RoomContourPreview Contour => Info.Contour;

        public string SubText =>
            Info.Contour != null
                ? Info.Level + " · стен: " +
                  Info.Contour.Segments.Count(s => s.Skip == SkipReason.None) +
                  (Info.Contour.Islands.Count > 0
                      ? " · колонн и шахт: " + Info.Contour.Islands.Count
                      : "") +
                  (Info.Contour.Doors.Count == 0 ? " · без двери" : "")
                : Info.Level + " · контур не получен";

        /// <summary>
        /// One view per non-skipped wall segment plus one per non-skipped side of each island; for
        /// example, 4 usable walls and one column with 3 of 4 sides usable give 7.
        /// </summary>
        public int ViewCount =>
            Info.Contour == null
                ? 0
                : Info.Contour.Segments.Count(s => s.Skip == SkipReason.None) +
                  Info.Contour.Islands.Sum(l => l.Count(s => s.Skip == SkipReason.None));

        public bool HasExisting => Info.ExistingViews > 0;
        public string ExistingText =>
            "есть " + Info.ExistingViews + " " + Plural(Info.ExistingViews);

        public bool IsManual => ManualStart.HasValue;

        /// <summary>
        /// A missing contour gives a null Source, which falls to the default top-left text.
        /// </summary>
        public string StartText =>
            Contour?.Source switch
            {
                StartCornerSource.Manual => "своё начало",
                StartCornerSource.Entrance => "от входа",
                StartCornerSource.TopLeftNoDoor => "двери нет — верхний левый",
                _ => "верхний левый угол",
            };

        /// <summary>
        /// Пересчитывает контур с учётом направления обхода, правила
        /// начального угла и заданного вручную начала.
        /// </summary>
        public void Recompute(bool clockwise, StartCornerRule rule)
        {
            // With a null contour nothing is recomputed, but Revision and StartText still notify.
            Contour?.Recompute(clockwise, rule, ManualStart);
            Revision++;
            OnPropertyChanged(nameof(StartText));
        }

        /// <summary>
        /// Picks the Russian plural form by the last digits: 1 and 21 give "вид"; 2 to 4 and 22
        /// give "вида"; 11 to 14, 5 and 0 give "видов".
        /// </summary>
        private static string Plural(int n) =>
            n % 10 == 1 && n % 100 != 11 ? "вид"
            : (n % 10 >= 2 && n % 10 <= 4 && !(n % 100 >= 12 && n % 100 <= 14)) ? "вида"
            : "видов";
    }

    /// <summary>
    /// Строка стены, колонны или шахты.
    /// </summary>
    public sealed class ElementRowViewModel : ObservableObject
    {
        public ElementRowViewModel(ElementInfo info, bool isWall)
        {
            Info = info;
            IsWall = isWall;
        }

        public ElementInfo Info { get; }
        public ElementRefItem Ref => Info.Ref;
        /// <summary>
        /// Стена даёт один вид, форма — по виду на каждую свою сторону.
        /// </summary>
        public bool IsWall { get; }

        public string Title => Info.Title;
        public string SubText => Info.Sub;
        public RoomContourPreview Contour => Info.Preview;
        public string SideText => Ref.Exterior ? "наружная ⇄" : "внутренняя ⇄";
        public bool HasExisting => Info.ExistingViews > 0;
        public string ExistingText => "есть " + Info.ExistingViews;

        /// <summary>
        /// A wall always counts as one view; otherwise this counts the preview's non-skipped sides,
        /// or 0 when there is no preview.
        /// </summary>
        public int ViewCount =>
            IsWall ? 1 : Info.Preview?.Segments.Count(s => s.Skip == SkipReason.None) ?? 0;
    }
}
