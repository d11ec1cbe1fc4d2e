using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FenraNor.Utilities
{
    /// <summary>
    /// Visual-tree searches, screen positions, connection curves and popup placement. The tree and
    /// position helpers are extension methods, so they are called either way.
    /// </summary>
    public static class UiUtils
    {
        /// <summary>
        /// The nearest ancestor of type T, starting above the element itself, or null.
        /// </summary>
        public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = GetParent(child);
            while (parent != null && parent is not T)
            {
                parent = GetParent(parent);
            }
            return parent as T;
        }

        /// <summary>
        /// The nearest ancestor of type T with the given name, or null.
        /// </summary>
        public static T FindParentByName<T>(this DependencyObject child, string name) where T : FrameworkElement
        {
            DependencyObject parent = GetParent(child);
            while (parent != null && !(parent is T element && element.Name == name))
            {
                parent = GetParent(parent);
            }
            return parent as T;
        }

        /// <summary>
        /// The first descendant of type T with the given name, searched depth first. A null
        /// element gives null.
        /// </summary>
        public static T FindDescendantByName<T>(this DependencyObject element, string name) where T : FrameworkElement
        {
            return element?.FindVisualChildren<T>().FirstOrDefault(child => child.Name == name);
        }

        /// <summary>
        /// Every descendant of type T in the visual tree, depth first.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject element) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);
                if (child is T found)
                {
                    yield return found;
                }
                foreach (T descendant in child.FindVisualChildren<T>())
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// The visual parent, or the logical parent for elements outside the visual tree such as
        /// text runs.
        /// </summary>
        private static DependencyObject GetParent(DependencyObject child)
        {
            return child is Visual ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
        }

        /// <summary>
        /// The element's top-left corner on the screen, in the units window positions use. An
        /// element under a zoomed canvas sits where the zoom shows it.
        /// </summary>
        public static Point GetGlobalPosition(this Visual element)
        {
            return FromDevice(element.PointToScreen(new Point(0, 0)));
        }

        /// <summary>
        /// The cursor on the screen, in the units window positions use. It is read from the
        /// system, so it stays current during drag and drop.
        /// </summary>
        public static Point GetGlobalMousePosition()
        {
            System.Drawing.Point cursor = System.Windows.Forms.Control.MousePosition;
            return FromDevice(new Point(cursor.X, cursor.Y));
        }

        /// <summary>
        /// The cursor's offset from the element's top-left corner as it appears on screen, in the
        /// same units; the caller undoes any zoom.
        /// </summary>
        public static Point GetRelativeMousePosition(this UIElement element)
        {
            return (Point)(GetGlobalMousePosition() - element.GetGlobalPosition());
        }

        /// <summary>
        /// Screen pixels to the units of WPF, by the main window's display scale.
        /// </summary>
        private static Point FromDevice(Point position)
        {
            PresentationSource source = PresentationSource.FromVisual(Application.Current.MainWindow);
            return source?.CompositionTarget != null ? source.CompositionTarget.TransformFromDevice.Transform(position) : position;
        }

        /// <summary>
        /// True when the point lies nearer to (0, 0) than the other point.
        /// </summary>
        public static bool IsCloserToOrigin(this Point point, Point other)
        {
            return ((Vector)point).Length < ((Vector)other).Length;
        }

        /// <summary>
        /// A cubic curve through points 0 and 3 with points 1 and 2 as control points. The path is
        /// created when null and reused otherwise, so a path already on a canvas stays there.
        /// </summary>
        public static void MakeBezierCurve(Point[] points, ref Path path)
        {
            SetFigure(ref path, points[0], new BezierSegment(points[1], points[2], points[3], true));
        }

        /// <summary>
        /// Cubic curves from the first point through the rest, each three points a curve; a last
        /// incomplete curve ends on the last point. Every point is moved by offset on both axes.
        /// </summary>
        public static void MakePolyBezierCurve(Point[] points, double offset, ref Path path)
        {
            List<Point> curvePoints = points.Skip(1).Select(p => new Point(p.X + offset, p.Y + offset)).ToList();
            while (curvePoints.Count % 3 != 0)
            {
                curvePoints.Add(curvePoints[curvePoints.Count - 1]);
            }
            SetFigure(ref path, new Point(points[0].X + offset, points[0].Y + offset), new PolyBezierSegment(curvePoints, true));
        }

        /// <summary>
        /// A quadratic curve from point 0 to point 2 with point 1 as control point.
        /// </summary>
        public static void MakeQuadraticBezierCurve(Point[] points, ref Path path)
        {
            SetFigure(ref path, points[0], new QuadraticBezierSegment(points[1], points[2], true));
        }

        private static void SetFigure(ref Path path, Point start, PathSegment segment)
        {
            path ??= new Path();
            PathFigure figure = new PathFigure { StartPoint = start, IsFilled = false };
            figure.Segments.Add(segment);
            path.Data = new PathGeometry(new[] { figure });
        }

        /// <summary>
        /// Places a popup. Centred popups take the given size and sit in the middle of the screen,
        /// so they also show without an owner; the others fit their content and sit over their
        /// owner.
        /// </summary>
        public static void SetWindowPosition(Window window, bool center, double width, double height)
        {
            if (center)
            {
                window.Width = width;
                window.Height = height;
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }

            window.SizeToContent = SizeToContent.WidthAndHeight;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        public static void SetWindowPosition(Window window)
        {
            SetWindowPosition(window, false, 0, 0);
        }
    }
}
