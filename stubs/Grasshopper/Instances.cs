// Stand-in for Grasshopper of Rhino 8 (no registry serves it, and nothing is drawn here): the
// loaded Grasshopper's canvas, which holds a document or none, and its component server.
using Grasshopper.Kernel;

namespace Grasshopper;

public class GH_Canvas
{
    public GH_Document Document { get; set; }

    public void ZoomExtents() { }

    public void Refresh() { }
}

public static class Instances
{
    public static GH_Canvas ActiveCanvas { get; set; } = new();
    public static GH_ComponentServer ComponentServer { get; } = new();
}
