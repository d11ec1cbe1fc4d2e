/*
 * VisualConnection draws one WPF Path between two device controls, each of which may sit inside a
 * group control on a zoomable canvas. The constructor and UpdatePath build the geometry in
 * CreatePath and register the connection in the VisualConnections list of each device's nearest
 * parent group. CreatePath picks a curve shape from where the two devices sit horizontally,
 * relative to their group widths. It then calls ConfigureColourDirection, which stores the
 * orientation and direction flags and recolours through UpdatePathColour only when they change.
 * Brushes are looked up by name in the application resources, using HitType and those two flags.
 */
using System.Collections.Generic;

namespace FenraNor.Utilities;

public class VisualConnection
{
    /// <summary>
    /// Connection types that pick the stroke: one type selects a gradient, while more than one, or
    /// a single AllTypes, selects one orange brush. An empty list leaves the stroke unchanged.
    /// </summary>
    public List<FenraNorLib.NSConnectionType> HitType = new List<FenraNorLib.NSConnectionType>();
    public FenraNor.CustomControls.DeviceControl TargetControl;
    public FenraNor.CustomControls.DeviceControl SourceControl;
    public System.Windows.Shapes.Path Path;
    /// <summary>
    /// Set only by ConfigureColourDirection; they pick the vertical gradient and the "1" gradient
    /// variant.
    /// </summary>
    private bool _isVerticalOrientation;
    private bool _isInverseDirection;
    public VisualConnection(FenraNor.CustomControls.DeviceControl target, 
        FenraNor.CustomControls.DeviceControl source, List<FenraNorLib.NSConnectionType> linkTypes)
    {
        this.TargetControl = target;
        this.SourceControl = source;
        // Path is first passed by ref to a UiUtils curve builder here, before StrokeThickness is
        // set on it below. Any recolour during CreatePath sees the empty HitType and sets no
        // brush, so UpdateTypes applies the real colour afterwards.
        this.CreatePath();
        this.UpdateTypes(linkTypes);
        Path.StrokeThickness = 10;
        AttachToGroup(TargetControl);
        AttachToGroup(SourceControl);
    }

    /// <summary>
    /// Only the two device references are cleared; group list membership is undone separately by
    /// RemoveFromGroups.
    /// </summary>
    public void Dispose()
    {
        TargetControl = null;
        SourceControl = null;
    }

    public void UpdateTypes(List<FenraNorLib.NSConnectionType> types)
    {
        // The caller's list is kept by reference, so later edits to it show up in HitType but do
        // not recolour until UpdatePathColour runs again.
        HitType = types;
        this.UpdatePathColour();
    }

    private void UpdatePathColour()
    {
        // Two names per type: horizontal at even indexes, vertical at odd ones. The parallel "1"
        // array is used when the direction is inverse.
        string[] gradientNames = new string[]
        {
            "AudioGradientBrushHorizontal", "AudioGradientBrushVertical",
            "VideoGradientBrushHorizontal", "VideoGradientBrushVertical",
            "DataGradientBrushHorizontal", "DataGradientBrushVertical"
        };

        string[] gradientNames1 = new string[]
        {
            "AudioGradientBrushHorizontal1", "AudioGradientBrushVertical1",
            "VideoGradientBrushHorizontal1", "VideoGradientBrushVertical1",
            "DataGradientBrushHorizontal1", "DataGradientBrushVertical1"
        };

        string selectedGradientName = "";

        bool isAllType = HitType.Count == 1 && HitType[0] == FenraNorLib.NSConnectionType.AllTypes;

        if (HitType.Count > 1 || isAllType)
        {
            selectedGradientName = "HarvestOrangeBrush";
        }
        else if (HitType.Count == 1)
        {
            // Example: a single type whose integer value is 2, drawn vertically, gives (2-1)*2+1 =
            // 3, which is "VideoGradientBrushVertical". Values whose index falls past the arrays
            // set no brush.
            int gradientIndex = (((int)HitType[0] - 1) * 2) + (this._isVerticalOrientation ? 1 : 0);

            if (gradientIndex < gradientNames.Length && gradientIndex < gradientNames1.Length)
            {
                selectedGradientName = this._isInverseDirection ? gradientNames1[gradientIndex] : gradientNames[gradientIndex];
            }
        }

        // An empty name leaves the previous stroke in place.
        if (selectedGradientName.Length > 0)
        {
            Path.Stroke = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources[selectedGradientName];
        }

        // AllTypes is drawn dashed with a single 2.0 entry, which is added only once so repeated
        // recolours do not grow the array.
        if (isAllType)
        {
            if (Path.StrokeDashArray.Count == 0)
            {
                Path.StrokeDashArray.Add(2.0);
            }
        }
        else if (Path.StrokeDashArray.Count > 0)
        {
            // Remove takes out only the first 2.0 entry.
            Path.StrokeDashArray.Remove(2.0);
        }
    }

    public void RemoveFromGroups()
    {
        RemoveFromGroup(TargetControl);
        RemoveFromGroup(SourceControl);
    }

    /// <summary>
    /// No-op when the device has no GroupControl ancestor or the group does not hold this
    /// connection. The loop compares references.
    /// </summary>
    public void RemoveFromGroup(FenraNor.CustomControls.DeviceControl deviceCtrl)
    {
        FenraNor.CustomControls.GroupControl? groupControl = UiUtils.FindParent<FenraNor.CustomControls.GroupControl>(deviceCtrl);
        if(groupControl != null)
        {
            bool alreadyExisted = false;
            for (int i = 0; i < groupControl.VisualConnections.Count; i++)
            {
                if(groupControl.VisualConnections[i] == this)
                {
                    alreadyExisted = true; break;
                }
            }
            if (alreadyExisted)
            {
                groupControl.VisualConnections.Remove(this);
            }
        }
    }

    /// <summary>
    /// Adds this connection only if the group does not already hold it, so repeated UpdatePath
    /// calls never create duplicate entries.
    /// </summary>
    private void AttachToGroup(FenraNor.CustomControls.DeviceControl deviceCtrl)
    {
        FenraNor.CustomControls.GroupControl? groupControl = UiUtils.FindParent<FenraNor.CustomControls.GroupControl>(deviceCtrl);
        if (groupControl != null)
        {
            bool alreadyExisted = false;
            for (int i = 0; i < groupControl.VisualConnections.Count; i++)
            {
                if (groupControl.VisualConnections[i] == this)
                {
                    alreadyExisted = true; break;
                }
            }
            if (alreadyExisted == false)
            {
                groupControl.VisualConnections.Add(this);
            }
        }
    }

    /// <summary>
    /// Re-attaching is idempotent, so the rest of this method amounts to rebuilding the geometry.
    /// </summary>
    public void UpdatePath()
    {
        AttachToGroup(TargetControl);
        AttachToGroup(SourceControl);
        CreatePath();
    }

    /// <summary>
    /// Converts a device's global position into canvas units: subtract the canvas origin, then
    /// divide by zoom. Example: a global offset of (300,150) at zoom 1.5 gives (200,100). This
    /// requires PresetModel.SelectedPreset to be non-null.
    /// </summary>
    private System.Windows.Point GetLocalWithScaling(FenraNor.CustomControls.DeviceControl ctrl, System.Windows.Point canvasStart)
    {
        var localPos = UiUtils.GetGlobalPosition(ctrl) - canvasStart;
        localPos.X /= FenraNor.CustomControls.PresetModel.SelectedPreset!.DeviceFilterCtrl.ZoomLevel;
        localPos.Y /= FenraNor.CustomControls.PresetModel.SelectedPreset!.DeviceFilterCtrl.ZoomLevel;
        return (System.Windows.Point)localPos;
    }

    private void CreatePath()
    {
        FenraNor.CustomControls.GroupControl? targetParent = UiUtils.FindParent<FenraNor.CustomControls.GroupControl>(TargetControl);
        FenraNor.CustomControls.GroupControl? sourceParent = UiUtils.FindParent<FenraNor.CustomControls.GroupControl>(SourceControl);
        // Collapsed groups are treated as missing, so the connection falls back to a stub or an
        // empty curve.
        if (targetParent?.Visibility == System.Windows.Visibility.Collapsed) { targetParent = null; }
        if (sourceParent?.Visibility == System.Windows.Visibility.Collapsed) { sourceParent = null; }
        if (targetParent != null && sourceParent != null)
        {
            double targetGroupWidth = targetParent.ActualWidth;
            double sourceGroupWidth = sourceParent.ActualWidth;

            // The canvas origin is taken from the target's group only; with no canvas, positions
            // are measured from (0,0).
            var canvasMain = UiUtils.FindParent<System.Windows.Controls.Canvas>(targetParent);
            System.Windows.Point canvasStart = canvasMain != null ? UiUtils.GetGlobalPosition(canvasMain) : new System.Windows.Point(0, 0);

            System.Windows.Point scaledTarget = GetLocalWithScaling(TargetControl, canvasStart);
            System.Windows.Point scaledSource = GetLocalWithScaling(SourceControl, canvasStart);

            System.Windows.Point childCenter1 = new System.Windows.Point(scaledTarget.X + TargetControl.ActualWidth / 2,
                scaledTarget.Y + TargetControl.ActualHeight / 2);
            System.Windows.Point childCenter2 = new System.Windows.Point(scaledSource.X + SourceControl.ActualWidth / 2,
                scaledSource.Y + SourceControl.ActualHeight / 2);

            // Example: source X 100 with a source group width of 200, and target X 350. Since 350
            // > 300, an S-curve is drawn from source to target. A target X of 250 instead takes
            // the next branch.
            if (scaledTarget.X > scaledSource.X + sourceGroupWidth)
            {
                // Arguments are swapped so that the curve always runs from the left-hand device to
                // the right-hand one.
                CreatePathAfter(SourceControl, TargetControl, childCenter2, childCenter1);
                this.ConfigureColourDirection(childCenter1, childCenter2, true);
            }
            else if (scaledTarget.X > scaledSource.X)
            {
                CreatePathBetween(TargetControl, SourceControl, childCenter1, childCenter2, true);
                this.ConfigureColourDirection(childCenter1, childCenter2, null);
            }
            else if (scaledSource.X > scaledTarget.X + targetGroupWidth)
            {
                CreatePathAfter(TargetControl, SourceControl, childCenter1, childCenter2);
                this.ConfigureColourDirection(childCenter1, childCenter2, false);
            }
            else
            {
                CreatePathBetween(TargetControl, SourceControl, childCenter1, childCenter2, false);
                this.ConfigureColourDirection(childCenter1, childCenter2, null);
            }
        }
        else
        {
            // With only one visible group, a short stub is drawn from that device. With none, or
            // with no canvas, the path is collapsed to a zero-length curve.
            if (targetParent != null)
            {
                var canvasMain = UiUtils.FindParent<System.Windows.Controls.Canvas>(targetParent);
                if (canvasMain != null)
                {
                    System.Windows.Point canvasStart = UiUtils.GetGlobalPosition(canvasMain);
                    System.Windows.Point scaledTarget = GetLocalWithScaling(TargetControl, canvasStart);

                    System.Windows.Point childCenter1 = new System.Windows.Point(scaledTarget.X + TargetControl.ActualWidth / 2,
                        scaledTarget.Y + TargetControl.ActualHeight / 2);

                    CreateBrokenPath(TargetControl, childCenter1);
                }
                else
                {
                    UiUtils.MakePolyBezierCurve(new System.Windows.Point[]{
                        new System.Windows.Point(0, 0),
                        new System.Windows.Point(0, 0)
                    }, 0, ref Path);
                }
            }
            else
            if (sourceParent != null)
            {
                var canvasMain = UiUtils.FindParent<System.Windows.Controls.Canvas>(sourceParent);
                if (canvasMain != null)
                {
                    System.Windows.Point canvasStart = UiUtils.GetGlobalPosition(canvasMain);
                    System.Windows.Point scaledSource = GetLocalWithScaling(SourceControl, canvasStart);
                    System.Windows.Point childCenter2 = new System.Windows.Point(scaledSource.X + SourceControl.ActualWidth / 2,
                        scaledSource.Y + SourceControl.ActualHeight / 2);

                    CreateBrokenPath(SourceControl, childCenter2);
                }
                else
                {
                    UiUtils.MakePolyBezierCurve(new System.Windows.Point[]{
                        new System.Windows.Point(0, 0),
                        new System.Windows.Point(0, 0)
                    }, 0, ref Path);
                }
            }
            else
            {
                UiUtils.MakePolyBezierCurve(new System.Windows.Point[]{
                    new System.Windows.Point(0, 0),
                    new System.Windows.Point(0, 0)
                    }, 0, ref Path);
            }
        }
    }

    /// <summary>
    /// The stub starts half a group width left of the device centre and bends left and 25 units
    /// down. Callers pass only devices whose group was found.
    /// </summary>
    private void CreateBrokenPath(FenraNor.CustomControls.DeviceControl deviceCtrl, System.Windows.Point centerPoint)
    {
        FenraNor.CustomControls.GroupControl groupCtrl = UiUtils.FindParent<FenraNor.CustomControls.GroupControl>(deviceCtrl);
        System.Windows.Point startPt = new System.Windows.Point(centerPoint.X - groupCtrl.ActualWidth / 2, centerPoint.Y);
        System.Windows.Point cpt1 = new System.Windows.Point(centerPoint.X - groupCtrl.ActualWidth / 1.5, centerPoint.Y);
        System.Windows.Point cpt2 = new System.Windows.Point(centerPoint.X - groupCtrl.ActualWidth / 1.5 - 25, centerPoint.Y + 25);

        UiUtils.MakePolyBezierCurve(new System.Windows.Point[]
        {
            startPt, cpt1, cpt2
        }, 0, ref Path);
    }

    /// <summary>
    /// Builds a quadratic curve whose two ends both leave on the same side of their groups.
    /// Negating the widths when direction is true moves both ends and the control point to the left
    /// side.
    /// </summary>
    private void CreatePathBetween(FenraNor.CustomControls.DeviceControl devCtrl1, FenraNor.CustomControls.DeviceControl devCtrl2, 
        System.Windows.Point childCenter1, System.Windows.Point childCenter2,
        bool direction)
    {
        FenraNor.CustomControls.GroupControl groupCtrl1 = UiUtils.FindParent<FenraNor.CustomControls.GroupControl>(devCtrl1);
        FenraNor.CustomControls.GroupControl groupCtrl2 = UiUtils.FindParent<FenraNor.CustomControls.GroupControl>(devCtrl2);
        double parentGroupSize = groupCtrl1.ActualWidth;
        double parentGroupSize2 = groupCtrl2.ActualWidth;

        double centrifugeFactor = 0.75;
        if(direction)
        {
            parentGroupSize *= -1; parentGroupSize2 *= -1;
        }

        // The factor divides the control point's offset, so a smaller factor pushes the loop
        // further out. Distances up to 1000 use 0.75, distances up to 1500 use 1.2, and beyond
        // that (7000 - d) * 0.00015 applies; for example, d = 3000 gives 0.6.
        double distLength = System.Windows.Point.Subtract(childCenter1, childCenter2).Length;
        if(distLength > 1500)
        {
            centrifugeFactor = (7000-distLength) * 0.00015; //auto adjust
        }
        else if (distLength > 1000)
        {
            centrifugeFactor = 1.2f;
        }

        System.Windows.Point startPt = new System.Windows.Point(childCenter1.X + parentGroupSize / 2, childCenter1.Y);

        System.Windows.Point cpt1 = new System.Windows.Point(
            (childCenter1.X + childCenter2.X) / 2,
            (childCenter1.Y + childCenter2.Y) / 2);

        // Only the Y of the midpoint survives; X is placed a scaled group width beyond the second
        // centre.
        cpt1.X = childCenter2.X + parentGroupSize2 / centrifugeFactor;

        System.Windows.Point endPt = new System.Windows.Point(childCenter2.X + parentGroupSize2 / 2, childCenter2.Y);
        UiUtils.MakeQuadraticBezierCurve(new System.Windows.Point[]
        {
            startPt, cpt1, endPt
        }, ref Path);
    }

    private void ConfigureColourDirection(System.Windows.Point center1, System.Windows.Point center2,
        bool? parentAhead)
    {
        // Vertical means the centres differ in Y by at least 20. When vertical, inverse means the
        // first centre is above the second. When horizontal, inverse holds unless parentAhead is
        // true, so the null from loop paths counts as inverse.
        bool isVertical = (center1.Y + 20 <= center2.Y || center1.Y - 20 >= center2.Y);
        bool isHorizontalInverse = isVertical ? (center1.Y < center2.Y) : (parentAhead != true);
        if (isVertical != this._isVerticalOrientation || (isHorizontalInverse != this._isInverseDirection))
        {
            this._isVerticalOrientation = isVertical;
            this._isInverseDirection = isHorizontalInverse;
            this.UpdatePathColour();
        }
    }

    /// <summary>
    /// Builds a cubic S-curve from the first group's right edge to the second group's left edge.
    /// Each control point is offset a third of the chord length from the midpoint.
    /// </summary>
    private void CreatePathAfter(FenraNor.CustomControls.DeviceControl devCtrl1, FenraNor.CustomControls.DeviceControl devCtrl2,
        System.Windows.Point childCenter1, System.Windows.Point childCenter2)
    {
        FenraNor.CustomControls.GroupControl groupCtrl1 = UiUtils.FindParent<FenraNor.CustomControls.GroupControl>(devCtrl1);
        FenraNor.CustomControls.GroupControl groupCtrl2 = UiUtils.FindParent<FenraNor.CustomControls.GroupControl>(devCtrl2);

        double parentGroupSize = groupCtrl1.ActualWidth;
        
        System.Windows.Point startPt = new System.Windows.Point(childCenter1.X + parentGroupSize / 2, childCenter1.Y);

        double midX = (childCenter1.X + childCenter2.X) / 2;
        double midY = (childCenter1.Y + childCenter2.Y) / 2;

        System.Windows.Point endPt = new System.Windows.Point(childCenter2.X - groupCtrl2.ActualWidth / 2, childCenter2.Y);
        double length = System.Windows.Point.Subtract(startPt, endPt).Length;

        // Example: centres (200,100) and (700,300) with group widths of 200 give start (300,100),
        // end (600,300) and a chord of about 360.6. The control points are then about (570.2,150)
        // and (329.8,250).
        System.Windows.Point cPtStart = new System.Windows.Point(midX + length / 3, (childCenter1.Y + midY) / 2);
        System.Windows.Point cPtEnd = new System.Windows.Point(midX - length / 3, (childCenter2.Y + midY) / 2);

        UiUtils.MakeBezierCurve(new System.Windows.Point[] { startPt, cPtStart, cPtEnd, endPt }, ref Path);
    }
}
