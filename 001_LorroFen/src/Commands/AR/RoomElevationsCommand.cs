/*
 * Opens one modeless room elevations window, seeded with the currently selected rooms. Static
 * fields keep the open window, its event handler and its ExternalEvent alive between runs, so a
 * second run only brings the open window forward. On close, the window's event is parked in
 * _closingEvent and disposed on the next launch, before a new handler and event are created.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using LorroFen.Core.Extensions;
using LorroFen.Services.RoomElevations;
using LorroFen.ViewModels.RoomElevations;
using LorroFen.Views.RoomElevations;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands.AR
{
    /// <summary>
    ///     Per-room elevations: takes the pre-selected rooms and opens the room elevations window.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class RoomElevationsCommand : ExternalCommand
    {
        private static ExternalEvent _externalEvent;
        private static RoomElevationsEventHandler _handler;
        private static ExternalEvent _closingEvent;
        private static RoomElevationsView _currentView;

        public override void Execute()
        {
            var uiApp = Application;
            if (!LicenseGuard.CheckAccess("AR", uiApp.MainWindowHandle))
                return;

            // A loaded window means one is already open, so it is reused rather than creating a
            // second window over the same static fields.
            if (_currentView is { IsLoaded: true })
            {
                _currentView.Activate();
                return;
            }

            // This is the only place the previous window's event, parked by its Closed handler, is
            // disposed.
            _closingEvent?.Dispose();
            _closingEvent = null;

            _handler = new RoomElevationsEventHandler();
            _externalEvent = ExternalEvent.Create(_handler);

            var uiDoc = uiApp.ActiveUIDocument;
            var preselected = GetPreselectedRooms(uiDoc.Document, uiDoc);

            var viewModel = Host.GetService<RoomElevationsViewModel>();
            viewModel.Initialize(uiDoc, _externalEvent, _handler, preselected);

            _currentView = new RoomElevationsView(viewModel);
            // Assigning Revit's main window handle as Owner parents this WPF window to Revit.
            var helper = new WindowInteropHelper(_currentView) { Owner = uiApp.MainWindowHandle };

            _currentView.Closed += (_, _) =>
            {
                viewModel.ClearMarks();
                _closingEvent = _externalEvent;
                _externalEvent = null;
                _handler = null;
                _currentView = null;
            };
            _currentView.Show();
        }

        private static List<RoomRefItem> GetPreselectedRooms(Document doc, UIDocument uidoc)
        {
            // An empty selection gives an empty list. Rooms with zero area or no location, such as
            // unplaced rooms, are skipped.
            return uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .OfType<Room>()
                .Where(r => r.Area > 0 && r.Location != null)
                .Select(r => new RoomRefItem(r.Id.ToInt(), -1))
                .ToList();
        }
    }
}
