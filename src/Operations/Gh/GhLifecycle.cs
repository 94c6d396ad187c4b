using Grasshopper.Kernel;
using Rhino;

namespace LatticeBridge;

/// <summary>Opening the Grasshopper document (gh_start) and solving it into a <c>gh_solve_complete</c> frame.</summary>
public static class GhLifecycle
{
    public static object Start(RhinoDoc rhDoc)
    {
        if (!GhContext.TryGetOrCreateDoc(rhDoc, out var doc))
            return new { type = "error", error = "Could not get or create GH document. Call gh_start first." };
        return new { type = "gh_start_result", ok = true, objectCount = doc.Objects.Count };
    }

    /// <summary>
    /// Solve the document: a null <paramref name="expire"/> expires everything, else only those
    /// objects. The frame lists every warning and error of the document's active objects.
    /// </summary>
    public static object SolveDocument(GH_Document doc, RhinoDoc rhDoc, IEnumerable<IGH_DocumentObject> expire)
    {
        // Null expires and solves every object.
        if (expire == null)
            doc.NewSolution(true);
        else
        {
            foreach (var obj in expire)
                obj.ExpireSolution(false);
            doc.NewSolution(false);
        }
        // A null Rhino document skips the viewport redraw.
        rhDoc?.Views.Redraw();

        var messages = new List<object>();
        // Only warnings and errors are listed, not remarks. For each object, its warnings come
        // before its errors.
        foreach (var obj in doc.ActiveObjects())
            foreach (var level in new[] { GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Error })
                foreach (var text in obj.RuntimeMessages(level))
                    messages.Add(new { id = obj.InstanceGuid.ToString(), nickName = obj.NickName, level = level.ToString(), text });

        return new { type = "gh_solve_complete", objectCount = doc.Objects.Count, messages = messages.ToArray() };
    }
}
