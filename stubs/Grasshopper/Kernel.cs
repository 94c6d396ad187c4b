// Stand-in for Grasshopper of Rhino 8 (no registry serves it): documents, their objects, params
// and components, the component server's proxies, and a solution that warns of every component
// input that has no source.
using System.Drawing;

namespace Grasshopper.Kernel;

public enum GH_RuntimeMessageLevel { Warning, Error }

public interface IGH_DocumentObject
{
    Guid InstanceGuid { get; }
    string Name { get; }
    string NickName { get; set; }
    GH_Attributes Attributes { get; }
    void CreateAttributes();
    void ExpireSolution(bool recompute);
}

public interface IGH_ActiveObject : IGH_DocumentObject
{
    IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
}

public interface IGH_Param : IGH_ActiveObject
{
    IList<IGH_Param> Sources { get; }
    void AddSource(IGH_Param source);
    void RemoveSource(IGH_Param source);
}

public interface IGH_Component : IGH_ActiveObject
{
    GH_ComponentParamServer Params { get; }
}

public interface IGH_ObjectProxy
{
    GH_InstanceDescription Desc { get; }
    Guid Guid { get; }
    IGH_DocumentObject CreateInstance();
}

public record GH_InstanceDescription(string Name, string NickName);

public class GH_Attributes
{
    public PointF Pivot { get; set; }
}

public class GH_ComponentParamServer
{
    public List<IGH_Param> Input { get; } = new();
    public List<IGH_Param> Output { get; } = new();
}

public abstract class GH_DocumentObject(string name, string nickName) : IGH_ActiveObject
{
    private readonly List<(GH_RuntimeMessageLevel Level, string Text)> messages = new();

    public Guid InstanceGuid { get; } = Guid.NewGuid();
    public string Name { get; } = name;
    public string NickName { get; set; } = nickName;
    public GH_Attributes Attributes { get; private set; }
    internal bool Expired { get; private set; } = true;

    public void CreateAttributes() => Attributes = new GH_Attributes();

    /// <summary>
    /// Recompute is ignored here: the object is only marked expired, unlike Grasshopper, where true
    /// also starts a new solution.
    /// </summary>
    public void ExpireSolution(bool recompute) => Expired = true;

    public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
        messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

    /// <summary>
    /// Computes no outputs, unlike Grasshopper's solver. It only warns for each component input
    /// that has no source, including inputs that Grasshopper would treat as optional.
    /// </summary>
    internal void Solve()
    {
        messages.Clear();
        foreach (var input in (this as IGH_Component)?.Params.Input ?? [])
            if (input.Sources.Count == 0)
                messages.Add((GH_RuntimeMessageLevel.Warning, $"Input parameter {input.NickName} failed to collect data"));
        Expired = false;
    }
}

public class GH_Param(string name, string nickName) : GH_DocumentObject(name, nickName), IGH_Param
{
    internal IGH_DocumentObject Owner { get; init; }
    internal IGH_DocumentObject TopLevel => Owner ?? this;
    public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();

    public void AddSource(IGH_Param source)
    {
        Sources.Add(source);
        TopLevel.ExpireSolution(false);
    }

    public void RemoveSource(IGH_Param source)
    {
        Sources.Remove(source);
        TopLevel.ExpireSolution(false);
    }
}

public class GH_Component : GH_DocumentObject, IGH_Component
{
    public GH_Component(string name, string nickName, (string Name, string NickName)[] inputs, (string Name, string NickName)[] outputs)
        : base(name, nickName)
    {
        Params.Input.AddRange(inputs.Select(p => new GH_Param(p.Name, p.NickName) { Owner = this }));
        Params.Output.AddRange(outputs.Select(p => new GH_Param(p.Name, p.NickName) { Owner = this }));
    }

    public GH_ComponentParamServer Params { get; } = new();
}

public class GH_Document
{
    private readonly List<IGH_DocumentObject> objects = new();

    public IReadOnlyList<IGH_DocumentObject> Objects => objects;

    /// <summary>
    /// Update and index are ignored and the object is always appended. In Grasshopper, index gives
    /// the insertion position and -1 appends.
    /// </summary>
    public bool AddObject(IGH_DocumentObject obj, bool update, int index)
    {
        if (objects.Contains(obj)) return false;
        objects.Add(obj);
        return true;
    }

    /// <summary>
    /// Searches only the top-level objects whatever topLevelOnly says. Grasshopper, given false,
    /// also finds the params inside components.
    /// </summary>
    public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly) => objects.Find(o => o.InstanceGuid == id);

    public List<IGH_ActiveObject> ActiveObjects() => objects.OfType<IGH_ActiveObject>().ToList();

    public void NewSolution(bool expireAllObjects)
    {
        foreach (var obj in objects.OfType<GH_DocumentObject>())
            if (expireAllObjects || obj.Expired) obj.Solve();
    }

    public void RemoveObjects(IEnumerable<IGH_DocumentObject> remove, bool update)
    {
        var gone = remove.ToHashSet();
        objects.RemoveAll(gone.Contains);
        foreach (var param in objects.SelectMany(o => o is IGH_Component c ? c.Params.Input : [(IGH_Param)o]))
            foreach (var source in param.Sources.Where(s => gone.Contains(((GH_Param)s).TopLevel)).ToList())
                param.RemoveSource(source);
    }
}

public class GH_ComponentServer
{
    /// <summary>
    /// Holds four proxies, where Grasshopper's server holds one for every loaded component.
    /// </summary>
    public List<IGH_ObjectProxy> ObjectProxies { get; } =
    [
        new GH_ObjectProxy(new("Addition", "Add"), new Guid("468c0dc4-9557-4bb2-bf8e-048bb24ea8c3"),
            () => new GH_Component("Addition", "Add", [("A", "A"), ("B", "B")], [("Result", "R")])),
        new GH_ObjectProxy(new("Construct Point", "Pt"), new Guid("a69c0a96-41a1-4864-8f99-ad9c2d456b78"),
            () => new GH_Component("Construct Point", "Pt", [("X coordinate", "X"), ("Y coordinate", "Y"), ("Z coordinate", "Z")], [("Point", "Pt")])),
        new GH_ObjectProxy(new("Panel", "Panel"), new Guid("55fe45ae-adf9-461a-bc05-8aeb050b870d"), () => new Special.GH_Panel()),
        new GH_ObjectProxy(new("Boolean Toggle", "Toggle"), new Guid("61e32c27-0f5e-4287-b24f-41217a96c6e8"), () => new Special.GH_BooleanToggle()),
    ];

    public IGH_DocumentObject EmitObject(Guid id) => ObjectProxies.Find(p => p.Guid == id)?.CreateInstance();
}

internal record GH_ObjectProxy(GH_InstanceDescription Desc, Guid Guid, Func<IGH_DocumentObject> Create) : IGH_ObjectProxy
{
    public IGH_DocumentObject CreateInstance() => Create();
}
