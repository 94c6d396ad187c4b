// Stand-in for Rhino 8's RhinoCommon (no registry serves it): the document's layers and objects,
// with the object enumeration filters and selection state.
using Rhino.Geometry;

namespace Rhino.DocObjects;

/// <summary>
/// Many RhinoCommon members are absent, and Light and Annotation have other values than
/// RhinoCommon's 256 and 512.
/// </summary>
[Flags]
public enum ObjectType { None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 16, Mesh = 32, Annotation = 64, Light = 128, InstanceReference = 256 }

public enum ObjectMode { Normal, Hidden, Locked }

public class Layer
{
    public string FullPath { get; init; }
}

public class LayerTable
{
    private readonly List<Layer> layers = new();

    public int Count => layers.Count;
    public Layer this[int index] => layers[index];
    /// <summary>
    /// Always 0, which is the first layer, because nothing here can change the current layer.
    /// </summary>
    public int CurrentLayerIndex { get; }

    public int Add(string fullPath)
    {
        layers.Add(new Layer { FullPath = fullPath });
        return layers.Count - 1;
    }

    public int FindByFullPath(string layerPath, int notFoundReturnValue)
    {
        var index = layers.FindIndex(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : notFoundReturnValue;
    }
}

public class ObjectAttributes
{
    public string Name { get; set; }
    public int LayerIndex { get; set; }
    public ObjectMode Mode { get; set; }
}

public class RhinoObject
{
    public Guid Id { get; } = Guid.NewGuid();
    public ObjectAttributes Attributes { get; init; }
    public GeometryBase Geometry { get; init; }
    public string Name => Attributes.Name;
    public ObjectType ObjectType => Geometry is Point ? ObjectType.Point : ObjectType.Curve;
    internal bool Selected { get; private set; }

    /// <summary>
    /// Selects any object, hidden or locked too, and returns 1. Rhino returns 0 for an object it
    /// can't select.
    /// </summary>
    public int Select(bool on)
    {
        Selected = on;
        return on ? 1 : 0;
    }
}

public class ObjectEnumeratorSettings
{
    public bool ActiveObjects { get; set; } = true;
    public bool HiddenObjects { get; set; }
    public bool LockedObjects { get; set; }
    public bool DeletedObjects { get; set; }
    public bool IncludeLights { get; set; }
    public bool IncludeGrips { get; set; }
    public bool IncludePhantoms { get; set; }
    public ObjectType ObjectTypeFilter { get; set; }
    public int LayerIndexFilter { get; set; } = -1;
}

public class ObjectTable
{
    private readonly List<RhinoObject> objects = new();

    public Guid AddPoint(Point3d point, ObjectAttributes attributes) => Add(new Point(point), attributes);

    public Guid AddLine(Point3d from, Point3d to, ObjectAttributes attributes) => Add(new LineCurve(from, to), attributes);

    public RhinoObject FindId(Guid id) => objects.Find(o => o.Id == id);

    /// <summary>
    /// Both filters are ignored, so every selected object is returned.
    /// </summary>
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => objects.Where(o => o.Selected);

    /// <summary>
    /// Only the hidden, locked, type and layer filters apply. Deleted, light, grip, phantom and
    /// ActiveObjects settings are ignored.
    /// </summary>
    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => objects.Where(o =>
        (settings.HiddenObjects || o.Attributes.Mode != ObjectMode.Hidden)
        && (settings.LockedObjects || o.Attributes.Mode != ObjectMode.Locked)
        && (settings.ObjectTypeFilter == ObjectType.None || (settings.ObjectTypeFilter & o.ObjectType) != 0)
        && (settings.LayerIndexFilter < 0 || o.Attributes.LayerIndex == settings.LayerIndexFilter));

    public int UnselectAll()
    {
        var selected = objects.Where(o => o.Selected).ToList();
        selected.ForEach(o => o.Select(false));
        return selected.Count;
    }

    private Guid Add(GeometryBase geometry, ObjectAttributes attributes)
    {
        var obj = new RhinoObject { Geometry = geometry, Attributes = attributes };
        objects.Add(obj);
        return obj.Id;
    }
}
