/*
 * A WPF group box that the user drags around its parent Canvas by its label. Pressing records
 * where the pointer grabbed it and captures the mouse. Moving with the left button held keeps it
 * inside the canvas and mirrors its position onto a small rectangle scaled to a 176 by 99 area.
 * After each move the attached connections are redrawn through debouncers, and the callback passed
 * to the constructor fires on move and release. IDs come from one static counter shared by every
 * instance, so ResetCounter must run before Initialize when numbering needs a known start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using FenraNor.Utilities;
using static FenraNor.DragDropDeviceControl;

// ReSharper disable ExplicitCallerInfoArgument

namespace FenraNor.CustomControls
{
    public partial class GroupControl : INotifyPropertyChanged, IDisposable
    {
        public static string Unassigned { get; } = "Unassigned"; 
        /// <summary>
        /// Marker for the 176 by 99 area, placed by UpdateMapViewLocation and filled with the
        /// highlight brush.
        /// </summary>
        public Rectangle MapViewRect = new Rectangle();

        /// <summary>
        /// Connections owned by this control; Dispose disposes each one and then empties the list.
        /// </summary>
        public List<VisualConnection> VisualConnections;
        
        private string _groupName = "New Group";
        
        /// <summary>
        /// Pointer offset inside the control at press time. Subtracting it while moving keeps the
        /// grabbed point under the cursor instead of snapping the top-left corner to it.
        /// </summary>
        private Point _dragStart = new Point(0, 0);
        
        private readonly Debouncer _slowDebouncer = new Debouncer(200);

        private readonly Debouncer _highSpeedDebouncer = new Debouncer(20);
        /// <summary>
        /// Counts forced updates since paths were last redrawn; every redraw path resets it.
        /// </summary>
        private int _highSpeedDebounceCount;

        private event OnUserInteractionCallback OnUserInteraction;

        public GroupControl(OnUserInteractionCallback onUserInteraction)
        {
            InitializeComponent();

            DataContext = CustomGroupControl;

            VisualConnections = new List<VisualConnection>();
            
            MapViewRect.Width = 9.3f;
            MapViewRect.Height = 1.5;
            
            MapViewRect.Stroke = (Brush)Application.Current.Resources["HighlightBlueBrush"];
            MapViewRect.Fill = (Brush)Application.Current.Resources["HighlightBlueBrush"];

            OnUserInteraction = onUserInteraction;
        }

        public void Dispose()
        {
            // Dropping the callback stops later mouse events from reporting interaction after
            // disposal.
            OnUserInteraction = null;
            foreach (var visualConnection in VisualConnections)
            {
                visualConnection.Dispose();
            }
            VisualConnections.Clear();
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var e = new PropertyChangedEventArgs(propertyName);
            PropertyChanged?.Invoke(this, e);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string GroupName
        {
            get => _groupName;
            set
            {
                _groupName = value;
                OnPropertyChanged(nameof(GroupName));
            }
        }

        private static int _idCounter;

        public static void ResetCounter(int value)
        {
            _idCounter = value;
        }
        
        public void Initialize()
        {
            // Post-increment: with the counter at 3 this control gets ID 3 and the next gets 4.
            ID = _idCounter++;
        }

        public int ID { get; set; }

        private void Label_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var label = (UIElement)sender;
            _dragStart = e.GetPosition(this);
            
            // With a ScaleTransform of 2, a press at (10, 5) is stored as (20, 10).
            var scaleTransform = RenderTransform as ScaleTransform;
            if (scaleTransform != null)
            {
                _dragStart.X *= scaleTransform.ScaleX;
                _dragStart.Y *= scaleTransform.ScaleY;
            }
            
            // Capture keeps move and up events coming to the label when the pointer leaves it
            // during a fast drag.
            label.CaptureMouse();
            e.Handled = true;
        }
        
        /// <summary>
        /// Forced calls come from dragging. Each one bumps the counter, and the sixth call in a row
        /// without a redraw updates the paths at once, so at most five are left waiting on the 20
        /// ms debouncer. Unforced calls use the 200 ms debouncer and skip redrawing while the
        /// control is hidden.
        /// </summary>
        public void UpdateVisualConnections(bool isForced = false)
        {
            if (isForced)
            {
                _highSpeedDebounceCount++;
                
                if (_highSpeedDebounceCount > 5)
                {
                    _highSpeedDebounceCount = 0;
                    foreach (var visualConnection in VisualConnections)
                    {
                        visualConnection.UpdatePath();
                    }   
                }
                else
                {
                    _highSpeedDebouncer.DebounceUI(() =>
                    {
                        _highSpeedDebounceCount = 0;
                        foreach (var visualConnection in VisualConnections)
                        {
                            visualConnection.UpdatePath();
                        }
                    });   
                }
                return;
            }

            _slowDebouncer.DebounceUI(() =>
            {
                _highSpeedDebounceCount = 0;
                if (IsVisible)
                {
                    foreach (var visualConnection in VisualConnections)
                    {
                        visualConnection.UpdatePath();
                    }    
                }
            });
        }
        
        private void Label_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var label = (UIElement)sender;
            // Zeroing the offset means a later move without a fresh press positions the control by
            // the raw pointer.
            _dragStart = new Point(0, 0);
            label.ReleaseMouseCapture();
            OnUserInteraction?.Invoke();
        }
        
        /// <summary>
        /// Left and top clamp to zero. Right and bottom clamp only once both the canvas and this
        /// control have a nonzero size, since before layout those sizes are zero. Example: canvas
        /// 800 wide, control 100 wide, x of 750 becomes 700.
        /// </summary>
        public void UpdateLocation(double x, double y)
        {
            var canvas = UiUtils.FindParent<Canvas>(this);
            double w = ActualWidth;
            double h = ActualHeight;

            // Check boundaries
            if (x < 0)
            {
                x = 0;
            }
            else if (canvas.ActualWidth != 0 && w != 0 && x > canvas.ActualWidth - w)
            {
                x = canvas.ActualWidth - w; // Prevent moving beyond the right border
            }

            if (y < 0)
            {
                y = 0;
            }
            else if (canvas.ActualHeight != 0 && h != 0 && y > canvas.ActualHeight - h)
            {
                y = canvas.ActualHeight - h; // Prevent moving beyond the bottom border
            }

            Canvas.SetLeft(this, x);
            Canvas.SetTop(this, y);
            UpdateMapViewLocation(x,y);
        }

        public void UpdateMapViewLocation(double x, double y)
        {
            var canvas = UiUtils.FindParent<Canvas>(this);
            // Avoids dividing by zero before layout. Example: x of 400 on an 800-wide canvas
            // places the marker at 0.5 × 176 = 88.
            if (canvas.ActualWidth == 0 || canvas.ActualHeight == 0) return;
            Canvas.SetLeft(MapViewRect, (x / canvas.ActualWidth) * 176);
            Canvas.SetTop(MapViewRect, (y / canvas.ActualHeight) * 99);
        }

        private void Label_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var canvas = UiUtils.FindParent<Canvas>(this);
                
                // Pointer position relative to the canvas minus the grab offset gives the new
                // top-left corner.
                var pos = e.GetPosition(canvas);
                pos.X -= _dragStart.X;
                pos.Y -= _dragStart.Y;
                
                UpdateLocation(pos.X, pos.Y);
                UpdateVisualConnections(true);
                e.Handled = true;
                OnUserInteraction?.Invoke();
            }
        }

        public bool IntersectsWith(Rect rect)
        {
            // Bounds come from the attached Canvas position plus the rendered size.
            var blockRect = new Rect
            {
                Y = Canvas.GetTop(this),
                X = Canvas.GetLeft(this),
                Width = ActualWidth,
                Height = ActualHeight
            };
            
            return blockRect.IntersectsWith(rect);
        }
    }
}
