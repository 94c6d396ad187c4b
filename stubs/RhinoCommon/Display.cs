// Stand-in for Rhino 8's RhinoCommon (no registry serves it, and nothing is drawn here): one
// active "Perspective" view whose viewport keeps the camera; redraws do nothing.
using Rhino.Geometry;

namespace Rhino.Display;

public class ViewTable
{
    public RhinoView ActiveView { get; } = new();

    public void Redraw() { }
}

public class RhinoView
{
    public RhinoViewport ActiveViewport { get; } = new();

    public void Redraw() { }
}

public class DisplayModeDescription
{
    public string EnglishName { get; init; }
}

public class RhinoViewport
{
    public string Name { get; } = "Perspective";
    public DisplayModeDescription DisplayMode { get; } = new() { EnglishName = "Wireframe" };
    public Point3d CameraLocation { get; private set; } = new(30, -30, 20);
    public Point3d CameraTarget { get; private set; }
    public Vector3d CameraUp { get; set; } = new(0, 0, 1);
    public double Camera35mmLensLength { get; set; } = 50;
    public bool IsParallelProjection { get; private set; }
    public bool IsPerspectiveProjection => !IsParallelProjection;

    public bool ChangeToParallelProjection(bool symmetricFrustum) => IsParallelProjection = true;

    public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
    {
        IsParallelProjection = false;
        Camera35mmLensLength = lensLength;
        return true;
    }

    public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation) => CameraLocation = cameraLocation;

    public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation) => CameraTarget = targetLocation;

    /// <summary>
    /// Moves only the target to the box's centre, while Rhino also moves the camera so the box fits
    /// the view.
    /// </summary>
    public bool ZoomBoundingBox(BoundingBox box)
    {
        CameraTarget = box.Center;
        return true;
    }
}
