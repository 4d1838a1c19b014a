/*
 * Asks for a nonzero angle and stores it as the next default, then rotates each fitting the user
 * clicks by that angle. For each pick, the element's non-reference connectors become RotationPort
 * values. FittingRotationPlanner chooses an axis from these ports, the click point and the view's
 * right and up directions. The element is then rotated about a line through the axis pivot. Two
 * small helpers convert between XYZ and RotationVector.
 */
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using LorroFen.Core.FittingRotation;
using LorroFen.Services.MEP;
using LorroFen.Views.Common;
using System.Windows.Interop;

namespace LorroFen.Commands.MEP;

/// <summary>
/// Поворачивает фитинг или оборудование вокруг оси патрубка
/// на заданный угол.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class RotateFittingCommand : IExternalCommand
{
    private const string Title = "Повернуть фитинг";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGuard.CheckAccess("MEP", commandData.Application.MainWindowHandle))
            return Result.Cancelled;

        var uiDoc = commandData.Application.ActiveUIDocument;
        var doc = uiDoc.Document;

        var settings = NetworkToolsSettingsService.Load();

        var dialog = new InputDialog(
            MessageDialog.TitleFor(Title),
            "Угол поворота, градусы",
            settings.RotateAngleDeg.ToString(CultureInfo.CurrentCulture),
            "Выбрать фитинги",
            "Дальше щёлкайте фитинги — каждый повернётся на этот угол. Esc — завершить.");
        // The interop owner parents the input dialog to Revit's main window.
        new WindowInteropHelper(dialog) { Owner = commandData.Application.MainWindowHandle };

        if (dialog.ShowDialog() != true) return Result.Cancelled;

        // Commas become dots and the text is parsed with the invariant culture, so "22,5" and
        // "22.5" both give 22.5. Zero or unparsable input ends the command before any pick.
        if (!double.TryParse(dialog.Value.Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var angleDeg) || angleDeg == 0)
        {
            MessageDialog.Warning(Title, "Введите ненулевое числовое значение угла.");
            return Result.Cancelled;
        }

        // The angle is saved before picking, so it is remembered even if every pick is then
        // cancelled.
        settings.RotateAngleDeg = angleDeg;
        NetworkToolsSettingsService.Save(settings);

        // Degrees to radians: 90 becomes π/2 ≈ 1.5708.
        var angleRad = angleDeg * Math.PI / 180.0;
        var filter = new MepFittingSelectionFilter();

        return NetworkPick.Loop(Title, settings.Repeat, () =>
        {
            var reference = uiDoc.Selection.PickObject(ObjectType.Element, filter,
                $"Выберите фитинг — повернуть на {angleDeg:0.##}°" + NetworkPick.EscHint);

            var fitting = doc.GetElement(reference);
            var view = uiDoc.ActiveView;

            var ports = RotationPorts(fitting);
            // When there is no active view, null directions are passed instead of the view axes.
            var axis = FittingRotationPlanner.Plan(ports,
                Vector(reference.GlobalPoint),
                view is null ? null : Vector(view.RightDirection),
                view is null ? null : Vector(view.UpDirection));

            // A null axis becomes a user-facing warning. With repeat on, the loop then waits for
            // the next pick.
            if (axis is null)
                throw new NetworkStepException("У выбранного элемента нет коннекторов сети.");

            using var transaction = new Transaction(doc, "LorroFen: Поворот фитинга");
            transaction.Start();
            // The bound line runs from the pivot to pivot plus direction, so RotateElement turns
            // the fitting about the planned axis through the pivot.
            ElementTransformUtils.RotateElement(doc, fitting.Id,
                Line.CreateBound(Xyz(axis.Pivot), Xyz(axis.Pivot + axis.Direction)), angleRad);
            transaction.Commit();
        });
    }

    /// <summary>
    /// Патрубки элемента, кроме опорных, с признаком подключения.
    /// </summary>
    private static List<RotationPort> RotationPorts(Element fitting)
    {
        var result = new List<RotationPort>();
        // A null connector array is treated as having no connectors.
        foreach (Connector connector in MepHelper.ConnectorArray(fitting) ?? [])
        {
            // Reference connectors are skipped and never reach the planner.
            if (connector.ConnectorType == ConnectorType.Reference) continue;

            bool connected;
            // A connector whose IsConnected throws InvalidOperationException counts as
            // unconnected, so the pick is not aborted.
            try { connected = connector.IsConnected; }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { connected = false; }

            result.Add(new RotationPort(Vector(connector.Origin),
                                        Vector(connector.CoordinateSystem.BasisZ), connected));
        }

        return result;
    }

    private static RotationVector Vector(XYZ v) => new(v.X, v.Y, v.Z);

    private static XYZ Xyz(RotationVector v) => new(v.X, v.Y, v.Z);
}
