using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace LatticeBridge;

/// <summary>
/// Rhino/Grasshopper document queries and edits. No transport code here.
///
/// Wire shape: snake_case <c>type</c> tag + snake_case fields, with Guids as their canonical
/// strings and geometry as compact [x, y, z] arrays.
/// </summary>
public static class DocumentTools
{
    // list_objects defaults to 1000 objects when no positive limit is given; get_commands caps at 200.
    private const int DefaultObjectLimit = 1000;
    private const int MaxCommandResults = 200;

    // ------------------------------------------------------------ get_context

    public static object GetContext(RhinoDoc doc)
    {
        var warnings = new List<string>();

        // Each section runs in isolation: a throw leaves the other sections intact and records
        // "<section>: <message>" in warnings. A viewport failure yields null, the same as having
        // no active view.
        var selection = Try(() => SelectionOf(doc), Array.Empty<object>(), "selection", warnings);
        var viewport = Try(() => SummarizeViewport(doc), null, "viewport", warnings);
        // Used only if reading the document throws; these placeholder values keep the document
        // object the same shape.
        var document = Try(() => SummarizeDocument(doc), new { name = "Untitled", path = "", model_unit_system = "Unknown", model_absolute_tolerance = 0.001, object_count = 0, layer_count = 0 }, "document", warnings);
        var gh = Try(() => SummarizeGrasshopper(), new { active_document = false, object_count = 0, connection_count = 0 }, "grasshopper", warnings);

        return new
        {
            type = "get_context_result",
            selection,
            viewport,
            document,
            grasshopper = gh,
            warnings = warnings.Count == 0 ? null : warnings.ToArray()
        };
    }

    // ---------------------------------------------------------- list_objects

    public static object ListObjects(RhinoDoc doc, string[] names, string layer, string geometryType, bool includeHidden, bool includeLocked, int limit)
    {
        // A missing (0) or negative limit falls back to DefaultObjectLimit.
        if (limit <= 0) limit = DefaultObjectLimit;
        var settings = new ObjectEnumeratorSettings
        {
            ActiveObjects = true,
            HiddenObjects = includeHidden,
            LockedObjects = includeLocked,
            DeletedObjects = false,
            IncludeLights = true,
            IncludeGrips = false
        };
        string warning = null;

        if (!string.IsNullOrEmpty(geometryType))
        {
            // An unknown type only adds a warning here and the listing still runs. SetSelection
            // instead skips its query on the same miss.
            if (TryParseObjectType(geometryType, out var objectType))
                settings.ObjectTypeFilter = objectType;
            else
                warning = "Unknown geometryType: " + geometryType + ". Returning all object types unfiltered.";
        }

        if (!string.IsNullOrEmpty(layer))
        {
            var index = doc.Layers.FindByFullPath(layer, RhinoMath.UnsetIntIndex);
            if (index >= 0)
                settings.LayerIndexFilter = index;
            else
                warning = (warning == null ? "" : warning + " ") + "Layer not found: " + layer;
        }

        // Names are matched exactly and case-sensitively. An empty string in names matches objects
        // with no name. An empty or null names list applies no name filter.
        var nameSet = new HashSet<string>(names ?? Array.Empty<string>(), StringComparer.Ordinal);
        var matched = doc.Objects.GetObjectList(settings).Where(o =>
            nameSet.Count == 0 || nameSet.Contains(o.Name ?? string.Empty));

        bool truncated = false;
        // Fetch one more than the limit so truncation shows up without enumerating the whole
        // document. For example, with a limit of 1000, getting 1001 rows sets truncated and trims
        // back to 1000.
        var objects = matched.Take(limit + 1).Select(o => new
        {
            guid = o.Id.ToString(),
            name = o.Name ?? string.Empty,
            layer = LayerPath(doc, o.Attributes.LayerIndex),
            geometry_type = o.Geometry?.GetType().Name ?? "Unknown"
        }).ToArray();

        if (objects.Length > limit)
        {
            truncated = true;
            objects = objects.Take(limit).ToArray();
        }

        return new
        {
            type = "list_objects_result",
            count = objects.Length,
            truncated,
            warning,
            objects
        };
    }

    // ----------------------------------------------------------- run_command

    public static object RunCommand(RhinoDoc doc, string command)
    {
        // Refuse up front rather than start a second script while another command is running.
        if (Command.InCommand())
            return new { type = "error", message = "Rhino is already running a command (likely waiting for input from a previous run_command call). Finish or cancel that command, then retry." };

        // RhinoApp.RunScript blocks until the command completes; the command window output is
        // captured for the duration of the call.
        RhinoApp.CommandWindowCaptureEnabled = true;
        bool ok;
        string[] captured;
        try
        {
            ok = RhinoApp.RunScript(doc.RuntimeSerialNumber, command, false);
            // Read the capture inside the try. The finally then turns capture off even if
            // RunScript throws, so later command output is not collected.
            captured = RhinoApp.CapturedCommandWindowStrings(true);
        }
        finally
        {
            RhinoApp.CommandWindowCaptureEnabled = false;
        }

        // When nothing was captured, a fixed "Done." is reported so output is never empty.
        string output = captured is { Length: > 0 } ? string.Concat(captured) : "Done.";
        return new
        {
            type = "command_result",
            command,
            ok,
            output
        };
    }

    // ------------------------------------------------------------ get_commands

    public static object GetCommands(string filter)
    {
        var all = Command.GetCommandNames(englishNames: true, localNames: false);
        // Strip a leading _ or -; if nothing is left, fall back to the filter as given.
        var trimmed = filter?.TrimStart('_', '-');
        // "-Line" becomes "Line". A filter made only of prefix characters, such as "_", trims to
        // empty, so the raw "_" is searched instead of matching every command.
        var needle = string.IsNullOrEmpty(trimmed) ? filter : trimmed;
        var matches = all
            .Where(n => string.IsNullOrEmpty(needle) || n.Contains(needle, StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        bool truncated = matches.Length > MaxCommandResults;
        var commands = truncated ? matches.Take(MaxCommandResults).ToArray() : matches;
        string warning = truncated
            ? $"{matches.Length} commands (showing first {MaxCommandResults}; refine filter to narrow)"
            : null;

        return new
        {
            type = "get_commands_result",
            count = matches.Length,
            truncated,
            warning,
            commands
        };
    }

    // ------------------------------------------------ get_selection / set_selection

    /// <summary>
    /// Snapshot of the current selection in the same per-object shape <c>get_context</c> uses,
    /// wrapped as <c>get_selection_result</c>. Pure query — never mutates the selection.
    /// </summary>
    public static object GetSelection(RhinoDoc doc)
    {
        return new
        {
            type = "get_selection_result",
            selection = SelectionOf(doc)
        };
    }

    /// <summary>
    /// Select objects by GUID and/or name/layer/geometryType query. <c>mode</c>: <c>"replace"</c>
    /// (default) unselects everything first; <c>"add"</c> unions into the current selection;
    /// <c>"clear"</c> unselects everything and selects nothing. Returns the matched count plus the
    /// non-fatal warnings a per-object resolution miss/unknown token produces.
    /// </summary>
    public static object SetSelection(RhinoDoc doc, string[] ids, string[] names, string layer, string geometryType, string mode)
    {
        ids ??= Array.Empty<string>();
        names ??= Array.Empty<string>();
        // Mode is trimmed and lowercased, so " Add " is accepted as "add". An invalid mode is
        // echoed in that normalized form.
        mode = string.IsNullOrWhiteSpace(mode) ? "replace" : mode.Trim().ToLowerInvariant();
        if (mode is not ("replace" or "add" or "clear"))
            return new { type = "error", message = "Invalid mode '" + mode + "'. Use 'replace', 'add', or 'clear'." };

        int matched = 0;
        var warnings = new List<string>();

        // "replace" and "clear" both start from a clean slate; "add" keeps what's already selected.
        if (mode is "replace" or "clear")
            doc.Objects.UnselectAll();

        if (mode == "clear")
        {
            doc.Views.Redraw();
            // "clear" returns before ids or names are looked at, so any that were given are
            // ignored.
            return new { type = "set_selection_result", matched = 0, warnings = Array.Empty<string>() };
        }

        // GUID-specified selections first, bypassing the enumerator filters entirely (a GUID is
        // already a precise key).
        var idSet = new HashSet<Guid>();
        var malformedIds = new List<string>();
        foreach (var raw in ids)
        {
            if (Guid.TryParse(raw, out var id)) idSet.Add(id);
            else malformedIds.Add(raw);
        }
        int notFound = 0;
        foreach (var id in idSet)
        {
            var obj = doc.Objects.FindId(id);
            if (obj != null) { obj.Select(true); matched++; }
            else notFound++;
        }
        if (malformedIds.Count > 0)
            warnings.Add("Malformed GUID(s) skipped: " + string.Join(", ", malformedIds));
        if (notFound > 0)
            warnings.Add($"{notFound} GUID(s) did not match any object");

        // Then the name/layer/geometryType query — only run if any of those filters were supplied;
        // GUID-only calls skip this entirely so they don't accidentally re-select the world.
        if (names.Length > 0 || !string.IsNullOrEmpty(layer) || !string.IsNullOrEmpty(geometryType))
        {
            // Locked objects are included, matching ZoomTo; hidden objects are not.
            var settings = new ObjectEnumeratorSettings
            {
                ActiveObjects = true,
                HiddenObjects = false,
                LockedObjects = true,
                DeletedObjects = false,
                IncludeLights = true,
                IncludeGrips = false
            };
            bool filterOk = true;

            if (!string.IsNullOrEmpty(geometryType))
            {
                if (TryParseObjectType(geometryType, out var objectType))
                    settings.ObjectTypeFilter = objectType;
                else
                {
                    warnings.Add("Unknown geometry type: " + geometryType);
                    filterOk = false;
                }
            }

            bool layerFound = true;
            if (!string.IsNullOrEmpty(layer))
            {
                var index = doc.Layers.FindByFullPath(layer, RhinoMath.UnsetIntIndex);
                if (index >= 0)
                    settings.LayerIndexFilter = index;
                else
                {
                    warnings.Add("Layer not found: " + layer);
                    layerFound = false;
                }
            }

            // Skip the whole query when a warning was raised above: enumerating anyway would fall
            // back to selecting every object the names list matches across all geometry types/layers,
            // which is wrong for an unresolvable query token.
            if (layerFound && filterOk)
            {
                var nameSet = new HashSet<string>(names, StringComparer.Ordinal);
                foreach (var obj in doc.Objects.GetObjectList(settings))
                {
                    if (nameSet.Count > 0 && !nameSet.Contains(obj.Name ?? string.Empty)) continue;
                    // already selected by the GUID pass above — don't double-count it
                    if (idSet.Contains(obj.Id)) continue;
                    obj.Select(true);
                    matched++;
                }
            }
        }

        doc.Views.Redraw();
        return new
        {
            type = "set_selection_result",
            matched,
            warnings = warnings.ToArray()
        };
    }

    // ------------------------------------------------------------ set_camera

    /// <summary>Orient the active viewport. A missing or short location/target/up/box array is
    /// skipped; an unknown projection name or a box that is not a valid bounding box is an error.</summary>
    public static object SetCamera(RhinoDoc doc, double[] location, double[] target, double[] up,
        double? lensLength, string projection, double[] boxMin, double[] boxMax)
    {
        var view = doc.Views.ActiveView;
        if (view == null)
            return new { type = "error", message = "No active view." };

        var vp = view.ActiveViewport;

        if (!string.IsNullOrEmpty(projection))
        {
            // An unknown projection returns before any camera change, so the viewport is left
            // untouched.
            if (projection.Equals("parallel", StringComparison.OrdinalIgnoreCase))
                vp.ChangeToParallelProjection(true);
            else if (projection.Equals("perspective", StringComparison.OrdinalIgnoreCase))
                vp.ChangeToPerspectiveProjection(true, vp.Camera35mmLensLength > 0 ? vp.Camera35mmLensLength : 50.0);
            else
                return new { type = "error", message = "Unknown projection: " + projection };
        }

        if (TryPoint(location, out var loc)) vp.SetCameraLocation(loc, false);
        if (TryPoint(target, out var tgt)) vp.SetCameraTarget(tgt, false);
        if (TryVector(up, out var u)) vp.CameraUp = u;
        if (lensLength.HasValue) vp.Camera35mmLensLength = lensLength.Value;

        // The box is applied only when both corners parse; a single corner is ignored. Location,
        // target, up and lens are already set at this point, and the error path returns without
        // redrawing.
        if (TryPoint(boxMin, out var bmin) && TryPoint(boxMax, out var bmax))
        {
            var box = new BoundingBox(bmin, bmax);
            if (box.IsValid) vp.ZoomBoundingBox(box);
            else return new { type = "error", message = "boxMin/boxMax do not form a valid bounding box." };
        }

        view.Redraw();
        return new { type = "set_camera_result", ok = true };
    }

    // -------------------------------------------------------------- zoom_to

    /// <summary>Zoom the active viewport to the union bounding box of the given objects (by GUID) or
    /// every object on a named layer. Neither given/resolved: an error, not a silent full-scene zoom.</summary>
    public static object ZoomTo(RhinoDoc doc, string[] ids, string layer)
    {
        if (doc.IsHeadless)
            return new { type = "error", message = "Cannot zoom in a headless document." };

        var union = BoundingBox.Empty;
        int count = 0;

        // A layer takes priority: when both layer and ids are given, ids are ignored.
        if (!string.IsNullOrEmpty(layer))
        {
            int layerIndex = doc.Layers.FindByFullPath(layer, RhinoMath.UnsetIntIndex);
            if (layerIndex < 0)
                return new { type = "error", message = "Layer not found: " + layer };

            var settings = new ObjectEnumeratorSettings
            {
                ActiveObjects = true,
                HiddenObjects = true,
                LockedObjects = true,
                DeletedObjects = false,
                IncludeLights = false,
                IncludeGrips = false,
                IncludePhantoms = false,
                LayerIndexFilter = layerIndex
            };
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                if (obj.Geometry != null)
                {
                    union.Union(obj.Geometry.GetBoundingBox(true));
                    count++;
                }
            }
        }
        else
        {
            // Malformed GUIDs and unmatched IDs are both silently NOT counted here.
            foreach (var raw in ids ?? Array.Empty<string>())
            {
                if (Guid.TryParse(raw, out var id))
                {
                    var obj = doc.Objects.FindId(id);
                    if (obj?.Geometry != null)
                    {
                        union.Union(obj.Geometry.GetBoundingBox(true));
                        count++;
                    }
                }
            }
        }

        // union starts empty, so this catches an empty layer, no resolvable GUIDs, and objects
        // whose boxes were all invalid.
        if (!union.IsValid)
            return new { type = "error", message = "No valid objects found to zoom to." };

        var vp = doc.Views.ActiveView?.ActiveViewport;
        if (vp == null)
            return new { type = "error", message = "No active viewport." };
        vp.ZoomBoundingBox(union);
        doc.Views.Redraw();
        string msg = !string.IsNullOrEmpty(layer) ? $"Zoomed to {count} object(s) on layer \"{layer}\"." : $"Zoomed to {count} object(s).";
        return new { type = "zoom_to_result", ok = true, message = msg };
    }

    // ------------------------------------------------ undo_record_begin / undo_record_end

    /// <summary>
    /// Begin grouping the agent's subsequent document edits into one undo record. Uses
    /// "Lattice agent turn" as the record's description when <paramref name="description"/> is
    /// null/blank.
    /// </summary>
    public static object UndoRecordBegin(RhinoDoc doc, string description)
    {
        // The returned serial must be passed back to UndoRecordEnd to close this record.
        uint serial = doc.BeginUndoRecord(string.IsNullOrWhiteSpace(description)
            ? "Lattice agent turn"
            : description);
        return new { type = "undo_record_begin_result", record_serial = serial };
    }

    /// <summary>
    /// Close the undo record opened by <see cref="UndoRecordBegin"/>.
    /// </summary>
    public static object UndoRecordEnd(RhinoDoc doc, uint? recordSerial)
    {
        // The serial is nullable so that a missing value comes back as an error rather than being
        // treated as 0.
        if (recordSerial == null)
            return new { type = "error", message = "recordSerial is required" };
        bool ok = doc.EndUndoRecord(recordSerial.Value);
        return new { type = "undo_record_end_result", ok = ok, record_serial = recordSerial.Value };
    }

    // ---------------------------------------------------------------- private

    /// <summary>
    /// Snapshot of every currently selected object as a uniform
    /// <c>{ guid, name, layer, geometry_type }</c> wire shape. Shared by
    /// <see cref="GetSelection"/> and <see cref="GetContext"/>.
    /// </summary>
    public static object[] SelectionOf(RhinoDoc doc)
    {
        // Lights and grips are left out of this snapshot, even though list_objects includes
        // lights.
        return doc.Objects.GetSelectedObjects(false, false).Select(o => (object)new
        {
            guid = o.Id.ToString(),
            name = o.Name ?? string.Empty,
            layer = LayerPath(doc, o.Attributes.LayerIndex),
            geometry_type = o.Geometry?.GetType().Name ?? "Unknown"
        }).ToArray();
    }

    private static object SummarizeViewport(RhinoDoc doc)
    {
        var view = doc.Views.ActiveView;
        if (view == null) return null;

        var vp = view.ActiveViewport;
        return new
        {
            name = vp.Name ?? string.Empty,
            display_mode = vp.DisplayMode?.EnglishName ?? string.Empty,
            camera = new
            {
                location = Xyz(vp.CameraLocation),
                target = Xyz(vp.CameraTarget),
                up = Xyz((Point3d)vp.CameraUp),
                lens_length = vp.Camera35mmLensLength,
                projection = vp.IsPerspectiveProjection ? "perspective"
                    : vp.IsParallelProjection ? "parallel"
                    : "two-point-perspective"
            }
        };
    }

    private static object SummarizeDocument(RhinoDoc doc)
    {
        var settings = new ObjectEnumeratorSettings
        {
            ActiveObjects = true,
            HiddenObjects = true,
            LockedObjects = true,
            DeletedObjects = false,
            IncludeLights = true,
            IncludeGrips = false
        };
        // The count includes hidden and locked objects and lights but not grips, so it can differ
        // from what list_objects returns.
        int objectCount = doc.Objects.GetObjectList(settings).Count();

        return new
        {
            name = doc.Name ?? "Untitled",
            path = doc.Path ?? "",
            model_unit_system = doc.ModelUnitSystem.ToString(),
            model_absolute_tolerance = doc.ModelAbsoluteTolerance,
            object_count = objectCount,
            layer_count = doc.Layers.Count
        };
    }

    private static object SummarizeGrasshopper()
    {
        // Grasshopper lives in a different assembly; if it isn't in this Rhino build, the caller's
        // Try() turns the load failure into a warning.
        var doc = Instances.ActiveCanvas?.Document;
        if (doc == null)
            return new { active_document = false, object_count = 0, connection_count = 0 };

        int objectCount = 0;
        int connectionCount = 0;
        foreach (var obj in doc.Objects)
        {
            objectCount++;
            // Wires are counted only at their receiving end, through input sources. Each
            // connection is counted once, and component outputs are never walked.
            if (obj is IGH_Component component)
            {
                foreach (var input in component.Params.Input)
                    connectionCount += input.Sources.Count;
            }
            else if (obj is IGH_Param param)
            {
                connectionCount += param.Sources.Count;
            }
        }

        return new { active_document = true, object_count = objectCount, connection_count = connectionCount };
    }

    /// <summary>
    /// Every exception is caught here, so one failing section never fails get_context as a whole.
    /// </summary>
    private static T Try<T>(Func<T> section, T fallback, string name, List<string> warnings)
    {
        try
        {
            return section();
        }
        catch (Exception ex)
        {
            warnings.Add(name + ": " + ex.Message);
            return fallback;
        }
    }

    private static string LayerPath(RhinoDoc doc, int layerIndex)
    {
        // An out-of-range index, including a negative one, yields an empty layer path instead of
        // throwing.
        if (layerIndex < 0 || layerIndex >= doc.Layers.Count) return string.Empty;
        return doc.Layers[layerIndex].FullPath;
    }

    private static double[] Xyz(Point3d p) => new double[] { p.X, p.Y, p.Z };

    private static bool TryPoint(double[] xyz, out Point3d point)
    {
        // Elements past the third are ignored. A null or shorter array reports false, so the
        // caller skips that setting.
        if (xyz != null && xyz.Length >= 3)
        {
            point = new Point3d(xyz[0], xyz[1], xyz[2]);
            return true;
        }
        point = default;
        return false;
    }

    private static bool TryVector(double[] xyz, out Vector3d vector)
    {
        if (xyz != null && xyz.Length >= 3)
        {
            vector = new Vector3d(xyz[0], xyz[1], xyz[2]);
            return true;
        }
        vector = default;
        return false;
    }

    internal static bool TryParseObjectType(string s, out ObjectType type)
    {
        // The argument must not be null; callers only pass non-empty strings. Matching is
        // case-insensitive, and "block" selects instance references.
        switch (s.ToLowerInvariant())
        {
            case "point": type = ObjectType.Point; return true;
            case "pointset": type = ObjectType.PointSet; return true;
            case "curve": type = ObjectType.Curve; return true;
            case "surface": type = ObjectType.Surface; return true;
            case "brep": type = ObjectType.Brep; return true;
            case "mesh": type = ObjectType.Mesh; return true;
            case "annotation": type = ObjectType.Annotation; return true;
            case "light": type = ObjectType.Light; return true;
            case "block": type = ObjectType.InstanceReference; return true;
            default: type = ObjectType.None; return false;
        }
    }
}
