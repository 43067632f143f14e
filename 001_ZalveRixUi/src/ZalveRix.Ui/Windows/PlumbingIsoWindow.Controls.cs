/*
 * Turns each control event of the plumbing isometric dialog into a change of the shared draft
 * setup, symbol choice or view flags. It then rebuilds or re-checks the affected part through
 * FillLayers, ShowFloors or Refresh. Handlers that end the dialog go through Close, which stores
 * the typed values and the chosen action for the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZalveRix.Core.PlumbingIso;

namespace ZalveRix.Ui.Windows
{
    public sealed partial class PlumbingIsoWindow
    {
        // Waste and vent versus water.
        private void OnWasteOrWater(object s, RoutedEventArgs e) { _draft.Kind = DiagramKind.Waste; _layerOrder = null; FillLayers(); }
        /// <summary>
        /// Clearing _layerOrder makes FillLayers sort afresh, ticked layers first for the new kind.
        /// Otherwise the other kind's order would stay whenever both lists have the same count.
        /// </summary>
        private void OnWater(object s, RoutedEventArgs e) { _draft.Kind = DiagramKind.Water; _layerOrder = null; FillLayers(); }
        private void OnLayerFilter(object s, TextChangedEventArgs e) => FillLayers();
        private void OnPickLayer(object s, RoutedEventArgs e) => Close(IsoAction.PickPipeLayer);
        private void OnShowOnlyTicked(object s, RoutedEventArgs e)
        {
            // The caption names the view that the next click switches to.
            _showOnlyTicked = !_showOnlyTicked;
            _onlyTicked.Content = _showOnlyTicked ? "Show all layers" : "Show only ticked";
            FillLayers();
        }
        private void OnOneFloor(object s, RoutedEventArgs e)
        {
            _draft.SeveralFloors = false;
            ShowFloors();
            ShowFloorChoice();
        }

        private void OnSeveralFloors(object s, RoutedEventArgs e)
        {
            _draft.SeveralFloors = true;
            ShowFloors();

            // Bring the floor list into view once the layout has caught up with the change.
            Dispatcher.BeginInvoke((Action)(() => _floorsPart.BringIntoView()), System.Windows.Threading.DispatcherPriority.Loaded);

            ShowFloorChoice();
        }
        private void OnAddHere(object s, RoutedEventArgs e) => AddFloorHere();
        private void OnAddOther(object s, RoutedEventArgs e) => AddFloorOther();
        /// <summary>
        /// A step of -1 moves the selected floor one row toward index 0, the top of the list.
        /// </summary>
        private void OnMoveUp(object s, RoutedEventArgs e) => MoveFloor(-1);
        private void OnMoveDown(object s, RoutedEventArgs e) => MoveFloor(1);
        private void OnTakeOut(object s, RoutedEventArgs e) => TakeOutFloor();
        private void OnSpacing(object s, TextChangedEventArgs e) => Refresh();
        /// <summary>
        /// Refresh re-checks the go button, since the firm's blocks need a symbols file before it
        /// is enabled.
        /// </summary>
        private void OnFirmBlocks(object s, RoutedEventArgs e) { _symbols.FirmBlocks = true; Refresh(); }
        private void OnAutocadTrap(object s, RoutedEventArgs e) { _symbols.FirmBlocks = false; Refresh(); }
        private void OnCancel(object s, RoutedEventArgs e) => Close(IsoAction.Cancel);
        private void OnUpdateDiagram(object s, RoutedEventArgs e) => Close(IsoAction.UpdateDiagram);
        /// <summary>
        /// Several floors close with Build, which matches the "Place the riser..." caption; one
        /// floor closes with PickArea.
        /// </summary>
        private void OnConfirm(object s, RoutedEventArgs e) => Close(_draft.SeveralFloors ? IsoAction.Build : IsoAction.PickArea);
        private void OnRiserChanged(object s, TextChangedEventArgs e) => Refresh();
    }
}
