// Stand-in for Rhino 8's RhinoCommon (no registry serves it): the few commands that
// RhinoApp.RunScript runs on the document: Point, Line, SelAll and SelNone.
using System.Globalization;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Commands;

public static class Command
{
    private static int running;

    /// <summary>
    /// Only these four commands exist here. Each point must be written as all three of x,y,z,
    /// though Rhino also takes x,y with z as zero.
    /// </summary>
    private static readonly Dictionary<string, Func<RhinoDoc, string[], bool>> commands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Point"] = (doc, args) => TryPoints(args, 1, out var p) && Added(doc.Objects.AddPoint(p[0], OnCurrentLayer(doc))),
        ["Line"] = (doc, args) => TryPoints(args, 2, out var p) && Added(doc.Objects.AddLine(p[0], p[1], OnCurrentLayer(doc))),
        ["SelAll"] = (doc, _) => Done(doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).Sum(o => o.Select(true)) + " object(s) selected."),
        ["SelNone"] = (doc, _) => Done(doc.Objects.UnselectAll() + " object(s) unselected."),
    };

    public static bool InCommand() => running > 0;

    /// <summary>
    /// Both flags are ignored, and only the four names above are returned.
    /// </summary>
    public static string[] GetCommandNames(bool englishNames, bool localNames) => commands.Keys.ToArray();

    internal static bool Run(RhinoDoc doc, string script)
    {
        var words = script.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var name = words.Length > 0 ? words[0].TrimStart('_', '-') : "";
        if (!commands.TryGetValue(name, out var command))
        {
            RhinoApp.WriteLine("Unknown command: " + name);
            return false;
        }
        running++;
        try { return command(doc, words[1..]); }
        finally { running--; }
    }

    private static ObjectAttributes OnCurrentLayer(RhinoDoc doc) => new() { LayerIndex = doc.Layers.CurrentLayerIndex };

    private static bool Added(Guid id) => Done("Added object " + id);

    private static bool Done(string message)
    {
        RhinoApp.WriteLine(message);
        return true;
    }

    private static bool TryPoints(string[] args, int count, out Point3d[] points)
    {
        points = new Point3d[count];
        for (int i = 0; i < count; i++)
        {
            var xyz = i < args.Length ? args[i].Split(',') : [];
            if (xyz.Length != 3 || !double.TryParse(xyz[0], CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(xyz[1], CultureInfo.InvariantCulture, out var y)
                || !double.TryParse(xyz[2], CultureInfo.InvariantCulture, out var z))
            {
                RhinoApp.WriteLine($"Expected {count} point(s) as x,y,z");
                return false;
            }
            points[i] = new Point3d(x, y, z);
        }
        return true;
    }
}
