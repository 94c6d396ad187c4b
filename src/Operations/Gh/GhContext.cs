using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;

namespace LatticeBridge;

/// <summary>The Grasshopper canvas, its document and component server, as the graph operations reach them.</summary>
public static class GhContext
{
    public static bool TryGetDoc(out GH_Document doc)
    {
        // Null both when there is no canvas and when the canvas has no document.
        doc = Instances.ActiveCanvas?.Document;
        return doc != null;
    }

    /// <summary>The canvas's document, or a new one put on the canvas; false when Grasshopper has no canvas.</summary>
    public static bool TryGetOrCreateDoc(RhinoDoc rhDoc, out GH_Document doc)
    {
        if (TryGetDoc(out doc))
            return true;
        var canvas = Instances.ActiveCanvas;
        if (canvas == null)
            return false;
        // Putting the new document on the canvas lets later TryGetDoc calls find it.
        canvas.Document = doc = new GH_Document();
        return true;
    }

    /// <summary>The component server's proxy whose name, else nickname, equals the selector, ignoring case.</summary>
    public static bool TryResolveProxy(string selector, out IGH_ObjectProxy proxy, out string error)
    {
        var proxies = Instances.ComponentServer.ObjectProxies;
        // Names are tried across all proxies before nicknames, so one proxy's name wins over
        // another's nickname. Among equal matches, the first in server order wins.
        proxy = proxies.FirstOrDefault(p => string.Equals(p.Desc.Name, selector, StringComparison.OrdinalIgnoreCase))
            ?? proxies.FirstOrDefault(p => string.Equals(p.Desc.NickName, selector, StringComparison.OrdinalIgnoreCase));
        // Empty on success.
        error = proxy == null ? $"No component named '{selector}'" : "";
        return proxy != null;
    }

    public static string ClassifyKind(Type t)
    {
        // Sliders, panels and toggles are params too, so they must be tested before IGH_Param or
        // they would classify as "Param".
        if (typeof(GH_NumberSlider).IsAssignableFrom(t)) return "Slider";
        if (typeof(GH_Panel).IsAssignableFrom(t)) return "Panel";
        if (typeof(GH_BooleanToggle).IsAssignableFrom(t)) return "Toggle";
        if (typeof(IGH_Component).IsAssignableFrom(t)) return "Component";
        if (typeof(IGH_Param).IsAssignableFrom(t)) return "Param";
        return "Object";
    }

    /// <summary>Sliders and toggles take no input: they are only ever a wire's source.</summary>
    public static bool IsValueSource(IGH_Param p) => p is GH_NumberSlider or GH_BooleanToggle;

    /// <summary>
    /// Does nothing without a canvas.
    /// </summary>
    public static void ZoomExtents() => Instances.ActiveCanvas?.ZoomExtents();

    public static void Redraw() => Instances.ActiveCanvas?.Refresh();
}
