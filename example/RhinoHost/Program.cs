// The example host does Rhino's part and no more: it makes a document, loads the plug-in through
// the RhinoCommon stand-in as Rhino does at start-up, and serves until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;
using LatticeBridge;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

ExampleDocument.Create();
var plugIn = new LatticeBridgePlugIn();
if (!plugIn.LoadAtStartup(out var error))
{
    Console.Error.WriteLine(error);
    return 1;
}
Console.WriteLine("LatticeBridge listening on " + plugIn.Url + " (Ctrl+C to stop)");

var stop = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await stop.Task;
plugIn.Shutdown();
return 0;

void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    stop.TrySetResult();
}

/// <summary>The example's document: layers Walls and Walls::Doors, with named points and lines (one hidden, one locked).</summary>
public static class ExampleDocument
{
    public static RhinoDoc Create()
    {
        var doc = RhinoDoc.Create();
        var walls = doc.Layers.Add("Walls");
        var doors = doc.Layers.Add("Walls::Doors");
        doc.Objects.AddPoint(new Point3d(0, 0, 0), new ObjectAttributes { Name = "Corner", LayerIndex = walls });
        doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(10, 0, 0), new ObjectAttributes { Name = "WallA", LayerIndex = walls });
        doc.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(0, 8, 0), new ObjectAttributes { Name = "WallB", LayerIndex = walls, Mode = ObjectMode.Locked });
        doc.Objects.AddPoint(new Point3d(5, 4, 0), new ObjectAttributes { Name = "Marker", LayerIndex = walls, Mode = ObjectMode.Hidden });
        doc.Objects.AddLine(new Point3d(4, 0, 0), new Point3d(5, 0, 0), new ObjectAttributes { Name = "Door", LayerIndex = doors });
        return doc;
    }
}
