/*
 * Lets the user drag device items within and between the unassigned list box and the group list
 * boxes on a canvas, either to move a device or to draw a connection from it to another device.
 * CreateListBoxItemStyle wires the item handlers. A left press records in _hitType whether the
 * press is a plain move (Basic) or a connection drag begun on the device's button, and moving past
 * the system drag distance starts a blocking DoDragDrop with a floating preview window. Drops
 * either move the device between ObservableCollections and hand its visual connections to the
 * right group, or add a connection after rule checks. _hitType, _startPoint, _pointLinkStart and
 * DragSource are set at press or drag start, read by the move, feedback and drop handlers, and
 * cleared by CancelDragDrop.
 */
using FenraNor.CustomControls;
using FenraNor.Properties;
using FenraNor.Utilities;
using FenraNorLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace FenraNor
{
    public class DragDropDeviceControl
    {
        /// <summary>
        /// ListBoxItem_Drop asks this after adding a connection; only an answer of false clears the
        /// source list's selection.
        /// </summary>
        public delegate bool IsSettingsVisibleCallback();
        public delegate void OnUserInteractionCallback();
        /// <summary>
        /// Raised on a right press over a device that belongs to a group, never for an unassigned
        /// device.
        /// </summary>
        public delegate void RightClickDeviceControlCallback(DeviceControl deviceCtrl, MouseButtonEventArgs e);

        /// <summary>
        /// The list box the current drag started from, set when DoDragDrop begins and cleared by
        /// CancelDragDrop; MoveDeviceControl does nothing while it is null.
        /// </summary>
        public ListBox DragSource;
        /// <summary>
        /// Set by a left press on an item and cleared by mouse-up or CancelDragDrop; OnMouseMove
        /// ignores all movement while it is false.
        /// </summary>
        private bool _isDraggingItem;
        /// <summary>
        /// Dashed bezier drawn from the device's connect button to the mouse during a connection
        /// drag, rebuilt by CreatePathIndicator on each feedback.
        /// </summary>
        private Path _connectionPath;
        /// <summary>
        /// Press position taken with GetPosition(null), compared with later move positions to
        /// decide when a drag begins.
        /// </summary>
        private Point _startPoint;
        /// <summary>
        /// Borderless, topmost preview window that follows the mouse; at most one exists, as
        /// CreateDragDropWindow closes any previous one.
        /// </summary>
        private Window _dragdropWindow;

        private readonly ListBox _unassignedListBox;
        private readonly Canvas _groupCanvas;
        private event OnUserInteractionCallback OnUserInteraction;
        public CSEngine Engine;
        /// <summary>
        /// Start of the connection path in canvas coordinates divided by the zoom level, at the
        /// device's connect area.
        /// </summary>
        private Point _pointLinkStart;
        /// <summary>
        /// How the last left press was classified: Basic moves the device, any other value draws a
        /// connection. Drop and feedback handlers branch on it.
        /// </summary>
        private NSConnectionType _hitType;

        public event RightClickDeviceControlCallback DeleteMenuEvent;
        public event IsSettingsVisibleCallback OnIsSettingsVisible;

        /// <summary>
        /// True until the path has been added to the canvas, so it is added only once per drag;
        /// CancelDragDrop sets it back.
        /// </summary>
        private bool _isNewPath = true;

        public DragDropDeviceControl(ListBox unassigned, Canvas canvasParent, OnUserInteractionCallback onUserInteraction)
        {
            _unassignedListBox = unassigned;
            _groupCanvas = canvasParent;
            OnUserInteraction = onUserInteraction;
        }

        /// <summary>
        /// Builds an item style based on the application's default ListBoxItem style, adding the
        /// handlers that drive pressing, dragging, dropping and selection syncing.
        /// </summary>
        public Style CreateListBoxItemStyle(ListBox listBox)
        {
            Style style = new(typeof(ListBoxItem));
            style.BasedOn = MainWindow.Instance.FindResource(typeof(ListBoxItem)) as Style;
            style.Setters.Add(new Setter(ListBoxItem.AllowDropProperty, true));
            style.Setters.Add(new EventSetter(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(ListBoxItem_PreviewMouseLeftButtonDown)));
            style.Setters.Add(new EventSetter(UIElement.MouseUpEvent, new MouseButtonEventHandler(ListBoxItem_MouseUp)));
            style.Setters.Add(new EventSetter(UIElement.MouseMoveEvent, new MouseEventHandler(ListBoxItem_MouseMove)));
            style.Setters.Add(new EventSetter(ListBoxItem.DropEvent, new DragEventHandler(ListBoxItem_Drop)));
            style.Setters.Add(new EventSetter(ListBoxItem.GiveFeedbackEvent, new GiveFeedbackEventHandler(ListBoxItem_GiveFeedback)));
            style.Setters.Add(new EventSetter(UIElement.PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(ListBoxItem_PreviewMouseRightButtonDown)));
            style.Setters.Add(new EventSetter(ListBoxItem.SelectedEvent, new RoutedEventHandler(ListBoxItem_Selected)));
            style.Setters.Add(new EventSetter(ListBoxItem.UnselectedEvent, new RoutedEventHandler(ListBoxItem_Unselected)));

            // Registered with handledEventsToo set, so touch-downs already marked handled still
            // reach the handler; this runs on each call for the given list box.
            listBox.AddHandler(ListBoxItem.TouchDownEvent, new EventHandler<TouchEventArgs>(MyListBoxItem_TouchDown), true);

            return style;
        }

        /// <summary>
        /// Marks every touch-down on an item as handled so it stops routing further.
        /// </summary>
        private void MyListBoxItem_TouchDown(object sender, TouchEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Replaces any open preview window with a new one owned by the main window, showing the
        /// given element scaled down.
        /// </summary>
        private void CreateDragDropWindow(Visual dragElement)
        {
            if (_dragdropWindow != null)
            {
                _dragdropWindow.Close();
                _dragdropWindow = null;
            }

            _dragdropWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                AllowDrop = false,
                Background = null,
                IsHitTestVisible = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = true,
                ShowInTaskbar = false,
                Owner = MainWindow.Instance
            };

            var dragPreview = new Rectangle();
            FrameworkElement feDragElement = dragElement as FrameworkElement;

            // The preview is the element's actual size divided by 1.25, e.g. a 200×80 element
            // gives a 160×64 preview.
            float scalingDown = 1.25f;

            dragPreview.Width = feDragElement.ActualWidth / scalingDown;
            if (dragElement is Button)
            {
                dragPreview.Height = feDragElement.ActualHeight / scalingDown;
            }
            else
            {
                dragPreview.Height = feDragElement.ActualHeight / scalingDown;
            }
            // A VisualBrush paints the live element, so the preview follows its current look.
            dragPreview.Fill = new VisualBrush(dragElement);
            _dragdropWindow.Content = dragPreview;

            // Called with null arguments to move the window to the cursor before it is shown; for
            // a connection drag this also paints the path red and redraws it, as no target is
            // searched without a sender.
            ListBoxItem_GiveFeedback(null, null);

            _dragdropWindow.Show();
        }

        /// <summary>
        /// True only when the last left press was classified as a move.
        /// </summary>
        public bool IsDraggable()
        {
            return _hitType == NSConnectionType.Basic;
        }

        /// <summary>
        /// Returns Basic when nothing was hit, the device is unassigned, the device is offline, or
        /// the hit element has no Button ancestor; otherwise returns Drag and sets relativeStart to
        /// the press point relative to that button, multiplied by the zoom.
        /// </summary>
        private NSConnectionType CheckIntersection(object sender, MouseButtonEventArgs e, ref Point relativeStart)
        {
            Point mouseDownPos = e.GetPosition((UIElement)sender);
            var visualHit = VisualTreeHelper.HitTest(sender as ListBoxItem, mouseDownPos);
            var currDc = (sender as ListBoxItem).DataContext as DeviceControl;
            if (visualHit == null || currDc.Group == GroupControl.Unassigned || !currDc.Device.IsOnline)
            {
                return NSConnectionType.Basic;
            }
            var currBtn = ((UIElement)visualHit.VisualHit).FindParent<Button>();
            if (currBtn == null)
            {
                return NSConnectionType.Basic;
            }
            relativeStart = e.GetPosition(currBtn);
            ApplyScalingFromZoom(ref relativeStart);
            return NSConnectionType.Drag;
        }

        private void ListBoxItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem draggedItem = sender as ListBoxItem;
            if (draggedItem != null)
            {
                // Clears selection in every other list so only one list holds a selected device.
                UnselectDevices(draggedItem.FindParent<ListBox>());

                Point pointLinkStart = new Point(0, 0);

                _hitType = CheckIntersection(sender, e, ref pointLinkStart);
                if (_hitType == NSConnectionType.Basic)
                {
                    _startPoint = e.GetPosition(null);
                }
                else
                {
                    // A link press records _startPoint as well, so the drag-distance check in
                    // OnMouseMove measures from this press.
                    _startPoint = e.GetPosition(null);
                    DeviceControl deviceControl = draggedItem.DataContext as DeviceControl;
                    if (deviceControl != null)
                    {
                        // A device with an empty allowed-to-connect list falls back to a move and
                        // returns before _isDraggingItem is set, so no drag begins from this
                        // press; the press is also marked handled.
                        if (deviceControl.Device.GetAllowedToConnectList().Count == 0)
                        {
                            _hitType = NSConnectionType.Basic;
                            e.Handled = true;
                            return;
                        }

                        Point canvasStart = _groupCanvas.GetGlobalPosition();
                        // Example: a device 300,100 from the canvas at zoom 2 gives 150,50; with
                        // width 120, connect area width 20 and height 40 the start becomes 260,70,
                        // the middle of the connect area at the right edge.
                        Point localPosition = GetLocalWithScaling(deviceControl, canvasStart); // Relative to canvas
                        localPosition.X += (deviceControl.ActualWidth) - deviceControl.DragConnectionParent.ActualWidth / 2;
                        localPosition.Y += deviceControl.ActualHeight / 2;

                        _pointLinkStart = localPosition;
                    }
                }

                _isDraggingItem = true;
            }
        }

        /// <summary>
        /// Offset of the control from the canvas origin divided by the zoom level, turning
        /// on-screen distances into unzoomed canvas units.
        /// </summary>
        private Point GetLocalWithScaling(DeviceControl ctrl, Point canvasStart)
        {
            Point localPosition = (Point)(ctrl.GetGlobalPosition() - canvasStart); // Relative to canvas
            localPosition.X /= PresetModel.SelectedPreset.DeviceFilterCtrl.ZoomLevel;
            localPosition.Y /= PresetModel.SelectedPreset.DeviceFilterCtrl.ZoomLevel;

            return localPosition;
        }

        /// <summary>
        /// Mirrors the list selection into DeviceControl.IsSelected; items whose data context is
        /// not a device are skipped.
        /// </summary>
        private void ListBoxItem_Selected(object sender, RoutedEventArgs e)
        {
            if (sender is ListBoxItem lbitem)
            {
                if (lbitem.DataContext is not DeviceControl draggedItem)
                {
                    return;
                }

                draggedItem.IsSelected = true;
            }
        }

        private void ListBoxItem_Unselected(object sender, RoutedEventArgs e)
        {
            if (sender is ListBoxItem lbitem)
            {
                DeviceControl draggedItem = lbitem.DataContext as DeviceControl;
                draggedItem.IsSelected = false;
            }
        }

        private void ListBoxItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem draggedItem = sender as ListBoxItem;
            if (draggedItem != null)
            {
                DeviceControl deviceControl = draggedItem.DataContext as DeviceControl;
                if (deviceControl.Group != GroupControl.Unassigned)
                {
                    DeleteMenuEvent?.Invoke(deviceControl, e);
                }
            }
        }

        /// <summary>
        /// Clears the selection of the unassigned list and of each GroupControl list on the canvas,
        /// except the one passed in; passing null clears them all.
        /// </summary>
        public void UnselectDevices(ListBox selected)
        {
            if (selected != _unassignedListBox)
            {
                _unassignedListBox.SelectedIndex = -1;
            }
            for (int i = 0; i < _groupCanvas.Children.Count; i++)
            {
                if (_groupCanvas.Children[i] is GroupControl gc)
                {
                    if (selected != gc.GroupDeviceList)
                    {
                        gc.GroupDeviceList.SelectedIndex = -1;
                    }
                }
            }
        }

        private void ListBoxItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the button before the drag distance is reached leaves the press as a plain
            // click.
            _isDraggingItem = false;
        }

        /// <summary>
        /// Restores the dragged device's look, closes the preview, takes the connection path off
        /// the canvas and discards it so the next connection drag builds a fresh one. Called after
        /// each DeviceControl drop handled here and when DoDragDrop returns None.
        /// </summary>
        public void CancelDragDrop(DeviceControl source)
        {
            source.Effect = null;
            source.RenderTransform = null;
            source.ResetDragConnectionIconInteraction();

            DragSource = null;
            _isDraggingItem = false;

            if (_dragdropWindow != null)
            {
                _dragdropWindow.Close();
                _dragdropWindow = null;
            }

            if (_groupCanvas.Children.Contains(_connectionPath))
            {
                _groupCanvas.Children.Remove(_connectionPath);
            }

            _connectionPath = null;
            _isNewPath = true;
        }

        private void ListBoxItem_MouseMove(object sender, MouseEventArgs e)
        {
            OnMouseMove(sender, e.GetPosition(null), e.LeftButton == MouseButtonState.Pressed);
        }

        /// <summary>
        /// Starts a drag only when a press armed it, the left button is still down and the pointer
        /// moved past the system minimum on either axis, e.g. with a 4-pixel minimum, a press at
        /// 100,100 and a move to 103,106 starts one because the vertical change is 6.
        /// </summary>
        private void OnMouseMove(object sender, Point currentPosition, bool isLeftButtonDown)
        {
            if (!_isDraggingItem)
            {
                return;
            }

            Vector diff = _startPoint - currentPosition;

            if (isLeftButtonDown)
            {
                if ((Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                     Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
                {
                    ListBoxItem draggedItem = sender as ListBoxItem;
                    if (draggedItem != null)
                    {
                        if (_hitType == NSConnectionType.Basic)
                        {
                            // DoDragDrop is synchronous, so these calls return only when the drag
                            // ends.
                            CreateDraggableDevice(draggedItem);
                        }
                        else
                        {
                            CreateDraggablePathIndicator(draggedItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the dashed path, adds it to the canvas on first use, and runs a Link drag
        /// previewing the device's connect button.
        /// </summary>
        private void CreateDraggablePathIndicator(ListBoxItem item)
        {
            CreatePathIndicator();

            _connectionPath.StrokeThickness = 6;
            _connectionPath.StrokeDashArray.Add(2);
            _connectionPath.StrokeDashArray.Add(2);

            if (_isNewPath)
            {
                _isNewPath = false;
                // Z-index 10 keeps the live path above committed connections, which TryToConnect
                // places at 2.
                Panel.SetZIndex(_connectionPath, 10);
                _groupCanvas.Children.Add(_connectionPath);
            }

            DragSource = item.FindParent<ListBox>();
            DeviceControl draggedDevice = item.DataContext as DeviceControl;

            //Set the drag feedback based on which area was clicked on
            Button btn = draggedDevice.DragConnectionButton;
            CreateDragDropWindow(btn);
            if (DragDrop.DoDragDrop(item, item.DataContext, DragDropEffects.Link) == DragDropEffects.None)
            {
                CancelDragDrop(draggedDevice);
            }
        }

        /// <summary>
        /// Shadows the device, makes it the only selected item across all lists and runs a Move
        /// drag previewing the whole device.
        /// </summary>
        private void CreateDraggableDevice(ListBoxItem item)
        {
            DragSource = item.FindParent<ListBox>();
            DeviceControl draggedDevice = item.DataContext as DeviceControl;
            draggedDevice.Effect = new DropShadowEffect
            {
                Color = new Color { A = 50, R = 0, G = 0, B = 0 },
                Direction = 320,
                ShadowDepth = 0,
                Opacity = 0.75
            };

            UnselectDevices(DragSource);
            item.IsSelected = true;

            CreateDragDropWindow(draggedDevice);
            if (DragDrop.DoDragDrop(item, item.DataContext, DragDropEffects.Move) == DragDropEffects.None)
            {
                CancelDragDrop(draggedDevice);
            }
        }

        /// <summary>
        /// Raised repeatedly on the drag source during a drag. Keeps the preview at the global
        /// mouse position; for a connection drag it also checks each device in each group, other
        /// than the sender, for one under the mouse that may be connected, turning the path green
        /// and lighting that device's icon, or red when none qualifies, then redraws the path to
        /// the mouse.
        /// </summary>
        private void ListBoxItem_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (_dragdropWindow == null)
            {
                return;
            }

            var currGlobalMousePos = UiUtils.GetGlobalMousePosition();

            _dragdropWindow.Left = currGlobalMousePos.X;
            _dragdropWindow.Top = currGlobalMousePos.Y;

            if (_hitType == NSConnectionType.Basic)
            {
                return;
            }

            bool found = false;

            if (sender != null)
            {
                var senderItem = sender as ListBoxItem;
                if (senderItem != null)
                {
                    if (senderItem.DataContext is DeviceControl senderDevice)
                    {
                        senderDevice.EnableDragConnectionIcon(true);
                        for (int i = 0; i < _groupCanvas.Children.Count; i++)
                        {
                            if (_groupCanvas.Children[i] is GroupControl gc)
                            {
                                for (int j = 0; j < gc.GroupDeviceList.Items.Count; j++)
                                {
                                    if (gc.GroupDeviceList.Items[j] is DeviceControl deviceControl &&
                                        deviceControl != senderDevice)
                                    {
                                        // Each other device's icon is reset on every feedback, so
                                        // only the current target stays lit.
                                        deviceControl.ResetDragConnectionIconInteraction();
                                        // Only the first allowed device under the mouse is taken;
                                        // later ones are still reset but not tested.
                                        if (!found)
                                        {
                                            var listBoxItem = deviceControl.FindParent<ListBoxItem>();

                                            var hitTarget = GetRelativeMousePositionWithZoom(listBoxItem);
                                            var intersectHit = VisualTreeHelper.HitTest(listBoxItem, hitTarget);
                                            if (intersectHit != null)
                                            {
                                                if (CheckIfAllowedToConnect(senderDevice, deviceControl))
                                                {
                                                    _connectionPath.Stroke = Brushes.Green;
                                                    deviceControl.EnableDragConnectionIcon(true);
                                                    found = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (!found)
            {
                _connectionPath.Stroke = Brushes.Red;
            }

            CreatePathIndicator();
        }

        /// <summary>
        /// Mouse position relative to the element, divided by the zoom level.
        /// </summary>
        private Point GetRelativeMousePositionWithZoom(UIElement element)
        {
            Point hitTarget = element.GetRelativeMousePosition();
            hitTarget.X /= PresetModel.SelectedPreset.DeviceFilterCtrl.ZoomLevel;
            hitTarget.Y /= PresetModel.SelectedPreset.DeviceFilterCtrl.ZoomLevel;

            return hitTarget;
        }

        /// <summary>
        /// Builds a cubic bezier between _pointLinkStart and the mouse, with both inner control
        /// points offset sideways from the midpoint by a third of the straight distance. Example:
        /// ends 0,0 and 300,400 give length 500, midpoint 150,200, control points about 316.7,100
        /// and -16.7,300.
        /// </summary>
        private void CreatePathIndicator()
        {
            // Final mouse point
            var endMouse = GetRelativeMousePositionWithZoom(_groupCanvas);

            // Calculate length of the bezier curve by subtracting end & start.
            var pathLength = Point.Subtract(_pointLinkStart, endMouse).Length;

            // Calculate left/right positions
            Point startPoint = _pointLinkStart;
            Point endPoint = endMouse;
            // The ends are swapped when IsCloserToOrigin holds for the mouse point, so the curve's
            // shape depends on that ordering rather than on which end the drag started from.
            if (endMouse.IsCloserToOrigin(_pointLinkStart))
            {
                startPoint = endMouse;
                endPoint = _pointLinkStart;
            }
            var middleX = (startPoint.X + endPoint.X) / 2;
            var middleY = (startPoint.Y + endPoint.Y) / 2;

            var v1 = new Point(middleX + pathLength / 3, (startPoint.Y + middleY) / 2);
            var v2 = new Point(middleX - pathLength / 3, (endPoint.Y + middleY) / 2);

            UiUtils.MakeBezierCurve(new[] { startPoint, v1, v2, endPoint }, ref _connectionPath);
            // Not focusable or hit-testable, so the path never takes mouse, hit-test or drop
            // events meant for the devices under it.
            _connectionPath.Focusable = false;
            _connectionPath.IsHitTestVisible = false;
        }

        /// <summary>
        /// Multiplies by the zoom level, the inverse of GetLocalWithScaling and
        /// GetRelativeMousePositionWithZoom.
        /// </summary>
        private void ApplyScalingFromZoom(ref Point point)
        {
            point.X *= PresetModel.SelectedPreset.DeviceFilterCtrl.ZoomLevel;
            point.Y *= PresetModel.SelectedPreset.DeviceFilterCtrl.ZoomLevel;
        }

        /// <summary>
        /// Looks up the device's index in the list the drag came from, moves it, then has the
        /// preset refresh its connections.
        /// </summary>
        public void MoveDeviceControl(DeviceControl source, int targetIndex, ListBox targetGroupListBox)
        {
            if (DragSource == null)
            {
                return;
            }

            var sourceIndex = DragSource.Items.IndexOf(source);
            Move(source, sourceIndex, targetIndex, targetGroupListBox);
            PresetModel.SelectedPreset.RefreshConnections();
        }

        /// <summary>
        /// For a move, places the dragged device at the target item's index in the target's list.
        /// For a connection, an existing link between the pair in either direction whose HitType
        /// contains the current hit type, or holds more than two entries, only has its path
        /// updated; otherwise a new connection is attempted. In both cases the drag state is
        /// cleared and the event handled.
        /// </summary>
        public void ListBoxItem_Drop(object sender, DragEventArgs e)
        {
            // Data dragged in from outside (a file, text) carries no DeviceControl and is ignored.
            if (sender is ListBoxItem item && e.Data.GetDataPresent(typeof(DeviceControl)))
            {
                DeviceControl source = e.Data.GetData(typeof(DeviceControl)) as DeviceControl;
                DeviceControl target = item.DataContext as DeviceControl;

                if (_hitType == NSConnectionType.Basic)
                {
                    //Move
                    ListBox targetListBox = item.FindParent<ListBox>();
                    int targetIndex = targetListBox.Items.IndexOf(target);
                    MoveDeviceControl(source, targetIndex, targetListBox);
                    // The interaction callback fires only after a move, not after a connection
                    // drop.
                    OnUserInteraction?.Invoke();
                }
                else if (target != source && source != null && target != null)
                {
                    bool found = false;
                    var connections = PresetModel.SelectedPreset.VisualConnections;
                    for (int i = 0; i < connections.Count; i++)
                    {
                        if ((connections[i].TargetControl == source && connections[i].SourceControl == target) ||
                            connections[i].SourceControl == source && connections[i].TargetControl == target)
                        {
                            if (connections[i].HitType.Contains(_hitType) || connections[i].HitType.Count > 2)
                            {
                                connections[i].UpdatePath();
                                found = true;
                                break;
                            }
                        }
                    }

                    if (!found)
                    {
                        TryToConnect(source, target);

                        // Remove hit interactions when dropping
                        source.ResetDragConnectionIconInteraction();
                        target.ResetDragConnectionIconInteraction();

                        // With no subscriber the call yields null, which is not false, so the
                        // selection is kept.
                        if (OnIsSettingsVisible?.Invoke() == false)
                        {
                            source.FindParent<ListBox>().SelectedIndex = -1;
                        }
                    }
                }

                CancelDragDrop(source);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Both devices must be online, and the rule manager must return at least one rule for them
        /// given each device's current connections.
        /// </summary>
        private bool CheckIfAllowedToConnect(DeviceControl source, DeviceControl target)
        {
            if (!target.Device.IsOnline || !source.Device.IsOnline)
            {
                return false;
            }

            var sourceConnections = DataManager.Instance.GetConnectionsFor(source.Device);
            var targetConnections = DataManager.Instance.GetConnectionsFor(target.Device);

            var rules = ConnectionRuleManager.CanConnect(source.Device, sourceConnections, target.Device, targetConnections);
            return rules.Count > 0;
        }

        /// <summary>
        /// When allowed, records a visual connection tagged with the current hit type, shows its
        /// path on the canvas and registers the link with the engine; otherwise nothing changes.
        /// </summary>
        private void TryToConnect(DeviceControl source, DeviceControl target)
        {
            if (CheckIfAllowedToConnect(source, target))
            {
                var connections = PresetModel.SelectedPreset.VisualConnections;
                connections.Add(new VisualConnection(source, target, new List<NSConnectionType> { _hitType }));
                // The last entry is the connection just added.
                Panel.SetZIndex(connections[connections.Count - 1].Path, 2);
                _groupCanvas.Children.Add(connections[connections.Count - 1].Path);

                CSEngine.Instance.AddConnection(source.Device, target.Device);
            }
        }

        private void Move(DeviceControl source, int sourceIndex, int targetIndex, ListBox targetParent)
        {
            // Same-list drops reorder by inserting the device a second time and then removing the
            // original entry.
            if (targetParent == DragSource)
            {
                var collection = targetParent.ItemsSource as ObservableCollection<DeviceControl>;
                if (sourceIndex < targetIndex)
                {
                    // Inserting one past the target compensates for removing the earlier original:
                    // moving A from 0 to 2 in A,B,C,D gives A,B,C,A,D and then B,C,A,D.
                    collection.Insert(targetIndex + 1, source);
                    collection.RemoveAt(sourceIndex);
                    targetParent.SelectedIndex = targetIndex;
                }
                else
                {
                    if (sourceIndex == targetIndex)
                    {
                        targetParent.SelectedIndex = targetIndex;
                    }
                    else
                    {
                        // Moving backward, the original has shifted one place: moving D from 3 to
                        // 1 in A,B,C,D gives A,D,B,C,D, and removing index 4 leaves A,D,B,C.
                        var sourceIndexRemove = sourceIndex + 1;
                        if (collection.Count + 1 > sourceIndexRemove)
                        {
                            collection.Insert(targetIndex, source);
                            collection.RemoveAt(sourceIndexRemove);
                            targetParent.SelectedIndex = targetIndex;
                        }
                    }
                }

                // Forces a layout pass so the moved item's container is in place before its parent
                // group is looked up and its connection paths recomputed.
                _groupCanvas.UpdateLayout();
                var gc = source.FindParent<GroupControl>();
                gc?.UpdateVisualConnections(false);
            }
            else
            {
                var targetCollection = targetParent.ItemsSource as ObservableCollection<DeviceControl>;
                var sourceCollection = DragSource.ItemsSource as ObservableCollection<DeviceControl>;

                GroupControl targetGroupControl = targetParent.FindParent<GroupControl>();
                // A target list with no GroupControl ancestor is the unassigned list, so the
                // device takes the unassigned group name.
                source.Group = targetGroupControl != null ? targetGroupControl.GroupName : GroupControl.Unassigned;

                sourceCollection.Remove(source);
                targetCollection.Insert(targetIndex, source);
                targetParent.SelectedIndex = targetIndex;

                _groupCanvas.UpdateLayout();

                GroupControl oldGroup = DragSource.FindParent<GroupControl>();
                GroupControl newGroup = targetParent.FindParent<GroupControl>();
                // From a group, connections are handed over by UpdateVisualConnections; from the
                // unassigned list, each preset connection touching the device joins the new
                // group's list and its path is shown.
                if (oldGroup != null)
                {
                    UpdateVisualConnections(oldGroup, newGroup, source);
                }
                else if (newGroup != null)
                {
                    var connections = PresetModel.SelectedPreset.VisualConnections;
                    for (int i = 0; i < connections.Count; i++)
                    {
                        if (connections[i].TargetControl == source || connections[i].SourceControl == source)
                        {
                            if (!newGroup.VisualConnections.Contains(connections[i]))
                            {
                                newGroup.VisualConnections.Add(connections[i]);
                                connections[i].Path.Visibility = Visibility.Visible;
                            }
                        }
                    }
                }

                _groupCanvas.UpdateLayout();
                // The new group redraws its connections, or the old group does when the device
                // went to the unassigned list.
                if (newGroup != null)
                {
                    newGroup.UpdateVisualConnections(false);
                }
                else
                {
                    oldGroup?.UpdateVisualConnections(false);
                }
            }
        }

        /// <summary>
        /// Moves the visual connection between two groups.
        /// </summary>
        /// <param name="oldGroup"></param>
        /// <param name="newGroup"></param>
        /// <param name="source"></param>
        private void UpdateVisualConnections(GroupControl oldGroup, GroupControl newGroup, DeviceControl source)
        {
            // Removal is deferred until after the loop because the old group's list is being
            // enumerated.
            List<VisualConnection> toDelete = new();

            foreach (var connection in oldGroup.VisualConnections)
            {
                if (connection.TargetControl == source || connection.SourceControl == source)
                {
                    // Moving into another group adds each of the device's connections to that
                    // group's list once.
                    if (newGroup != null)
                    {
                        bool found = false;
                        foreach (var vc in newGroup.VisualConnections)
                        {
                            if (connection == vc)
                            {
                                found = true;
                                break;
                            }

                        }

                        if (!found)
                        {
                            newGroup.VisualConnections.Add(connection);
                        }
                    }
                    else
                    {
                        // Moving out of all groups, the group holding the other end redraws the
                        // connection; if the other end is in no group either, the path is hidden.
                        if (connection.TargetControl == source)
                        {
                            var devNotInCurrentGroup = connection.SourceControl.FindParent<GroupControl>();
                            if (devNotInCurrentGroup != null)
                            {
                                devNotInCurrentGroup.UpdateVisualConnections(false);
                            }
                            else
                            {
                                connection.Path.Visibility = Visibility.Collapsed;
                            }

                        }
                        else if (connection.SourceControl == source)
                        {
                            var devNotInCurrentGroup = connection.TargetControl.FindParent<GroupControl>();
                            if (devNotInCurrentGroup != null)
                            {
                                devNotInCurrentGroup.UpdateVisualConnections(false);
                            }
                            else
                            {
                                connection.Path.Visibility = Visibility.Collapsed;
                            }
                        }
                    }

                    // A connection leaves the old group's list only when its other end is not in
                    // that group, so a link spanning two groups stays listed in both.
                    if (connection.SourceControl == source && connection.TargetControl.Group != oldGroup.GroupName ||
                        connection.TargetControl == source && connection.SourceControl.Group != oldGroup.GroupName)
                    {
                        toDelete.Add(connection);
                    }
                }
            }

            foreach (var vc in toDelete)
            {
                oldGroup.VisualConnections.Remove(vc);
            }
        }

        /// <summary>
        /// Drop on a list's empty area: a move appends the device to the end of that list, selects
        /// it and redraws both groups. Any DeviceControl drop here, move or connection, refreshes
        /// the preset connections and clears the drag; other data returns without clearing it.
        /// </summary>
        public void DevicesList_Drop(object sender, DragEventArgs e)
        {
            ListBox listBox = (ListBox)sender;
            DeviceControl deviceControl = e.Data.GetData(typeof(DeviceControl)) as DeviceControl;
            if (deviceControl == null)
            {
                return;
            }

            if (_hitType == NSConnectionType.Basic)
            {
                ObservableCollection<DeviceControl> sourceCollection = DragSource.ItemsSource as ObservableCollection<DeviceControl>;
                ObservableCollection<DeviceControl> targetCollection = listBox.ItemsSource as ObservableCollection<DeviceControl>;
                GroupControl oldGroup = DragSource.FindParent<GroupControl>();
                GroupControl newGroup = listBox.FindParent<GroupControl>();

                sourceCollection.Remove(deviceControl);
                targetCollection.Add(deviceControl);

                // Dropping within the same group only moves the device to the end, so its
                // connections are left alone.
                if (oldGroup != null && oldGroup != newGroup)
                {
                    UpdateVisualConnections(oldGroup, newGroup, deviceControl);
                }

                deviceControl.Group = newGroup != null ? newGroup.GroupName : GroupControl.Unassigned;

                listBox.SelectedIndex = listBox.Items.Count - 1;

                _groupCanvas.UpdateLayout();
                newGroup?.UpdateVisualConnections(false);
                oldGroup?.UpdateVisualConnections(false);
            }

            PresetModel.SelectedPreset.RefreshConnections();
            CancelDragDrop(deviceControl);
            e.Handled = true;
        }
    }
}
