/*
 * Builds and edits a Grasshopper canvas from editor messages. It can place sliders and components
 * under keys the caller chooses, wire their parameters, connect or disconnect existing objects by
 * GUID, set slider, panel and toggle values, delete objects and clear the canvas. Each public
 * entry returns an anonymous result object tagged with a type string, and records per-item errors
 * instead of stopping at the first failure. ApplyGraph places every slider, then every component,
 * and only then resolves wires against the keys it recorded, falling back to a GUID lookup. Output
 * and input selection share one rule set in TryPickParam. Unless the message sets Solve to false,
 * most edits end with a document solve whose result is returned as solveComplete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Drawing;
using Grasshopper;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;

namespace LatticeBridge
{
    /// <summary>
    /// Stateless: every dictionary and result list is local to a single call, so no state carries
    /// over between messages.
    /// </summary>
    public static class GhGraphOps
    {
        /// <summary>
        /// Unlike the other entries it creates a Grasshopper document when none exists. Sliders and
        /// components share one key namespace, and wires are resolved only after all placement, so
        /// a wire may name any object placed in this message regardless of spec order.
        /// </summary>
        public static object ApplyGraph(RhinoDoc rhDoc, EditorMessage msg)
        {
            if (!GhContext.TryGetOrCreateDoc(rhDoc, out var doc))
                return new { type = "error", error = "Could not get or create GH document. Call gh_start first." };

            // Ordinal comparison makes keys case-sensitive: "A" and "a" are two different keys.
            var keyToObj = new Dictionary<string, IGH_DocumentObject>(StringComparer.Ordinal);
            var placed = new List<object>();
            var errors = new List<object>();

            // A null slider list is treated as empty, and the same holds for components and wires
            // below.
            foreach (var spec in msg.Sliders ?? Array.Empty<GhSliderSpec>())
            {
                // A spec without a key is reported and not placed, since nothing could refer to it
                // later; a null key is reported as an empty string.
                if (string.IsNullOrWhiteSpace(spec.Key)) { errors.Add(new { key = spec.Key ?? "", error = "slider is missing key" }); continue; }
                // The duplicate check runs before placement, so the first spec with a key wins and
                // later ones place nothing; this also applies across sliders and components.
                if (keyToObj.ContainsKey(spec.Key)) { errors.Add(new { key = spec.Key, error = "duplicate key" }); continue; }
                if (!TryPlaceSlider(doc, spec, out var slider, out var err)) { errors.Add(new { key = spec.Key, error = err }); continue; }
                keyToObj[spec.Key] = slider;
                placed.Add(new { key = spec.Key, id = slider.InstanceGuid.ToString(), kind = "Slider" });
            }

            foreach (var spec in msg.Components ?? Array.Empty<GhComponentSpec>())
            {
                if (string.IsNullOrWhiteSpace(spec.Key)) { errors.Add(new { key = spec.Key ?? "", error = "component is missing key" }); continue; }
                if (keyToObj.ContainsKey(spec.Key)) { errors.Add(new { key = spec.Key, error = "duplicate key" }); continue; }
                if (!TryPlaceComponent(doc, spec, out var obj, out var err)) { errors.Add(new { key = spec.Key, error = err }); continue; }
                keyToObj[spec.Key] = obj;
                placed.Add(new { key = spec.Key, id = obj.InstanceGuid.ToString(), kind = GhContext.ClassifyKind(obj.GetType()) });
            }

            var results = new List<object>();
            // Wires are reported by their position in the input array, so results line up with the
            // request even when some wires fail.
            var wires = msg.Wires ?? Array.Empty<GhWireSpec>();
            for (var i = 0; i < wires.Length; i++)
            {
                var w = wires[i];
                // The source is resolved first; if it fails, any problem with the destination for
                // that wire goes unreported.
                if (!TryResolveKeyed(w.SrcKey, keyToObj, doc, out var srcObj, out var srcErr))
                {
                    results.Add(new { index = i, ok = false, error = srcErr });
                    continue;
                }
                if (!TryResolveKeyed(w.DstKey, keyToObj, doc, out var dstObj, out var dstErr))
                {
                    results.Add(new { index = i, ok = false, error = dstErr });
                    continue;
                }
                if (!TryConnect(srcObj, w.Src, dstObj, w.Dst, out var cErr))
                {
                    results.Add(new { index = i, ok = false, error = cErr });
                    continue;
                }
                // The (string)null cast gives error a string type, so success and failure entries
                // share one anonymous shape.
                results.Add(new { index = i, ok = true, error = (string)null });
            }

            object solveFrame = null;
            // Solve is nullable: both null and true trigger a solve, and only an explicit false
            // skips it, leaving solveComplete null.
            if (msg.Solve != false)
                solveFrame = GhLifecycle.SolveDocument(doc, rhDoc, null);

            // Of the entries here, only ApplyGraph zooms to extents, so newly placed objects come
            // into view.
            GhContext.ZoomExtents();
            GhContext.Redraw();

            return new
            {
                type = "gh_apply_graph_result",
                placed = placed.ToArray(),
                errors = errors.ToArray(),
                wires = results.ToArray(),
                solveComplete = solveFrame
            };
        }

        /// <summary>
        /// Handles both connect and disconnect, chosen by the flag, with the same GUID parsing and
        /// parameter resolution. It requires an existing document and does not create one.
        /// </summary>
        public static object Connect(RhinoDoc rhDoc, EditorMessage msg, bool disconnect)
        {
            if (!GhContext.TryGetDoc(out var doc))
                return new { type = "error", error = "Could not get GH document. Call gh_start first." };

            var results = new List<object>();
            var pairs = msg.Pairs ?? Array.Empty<GhConnectSpec>();
            for (var i = 0; i < pairs.Length; i++)
            {
                var p = pairs[i];
                if (!Guid.TryParse(p.SrcId, out var srcGuid))
                {
                    results.Add(new { index = i, ok = false, error = $"invalid srcId '{p.SrcId}'" });
                    continue;
                }
                if (!Guid.TryParse(p.DstId, out var dstGuid))
                {
                    results.Add(new { index = i, ok = false, error = $"invalid dstId '{p.DstId}'" });
                    continue;
                }
                // Both objects are looked up before either null check, so a missing source is
                // reported even when the destination is also missing.
                var srcObj = doc.FindObject(srcGuid, true);
                var dstObj = doc.FindObject(dstGuid, true);
                if (srcObj == null) { results.Add(new { index = i, ok = false, error = $"source {srcGuid} not found" }); continue; }
                if (dstObj == null) { results.Add(new { index = i, ok = false, error = $"destination {dstGuid} not found" }); continue; }

                var ok = disconnect
                    ? TryDisconnect(srcObj, p.Src, dstObj, p.Dst, out var err)
                    : TryConnect(srcObj, p.Src, dstObj, p.Dst, out err);
                // Both branches build the same anonymous type; the (string)null cast is what lets
                // the conditional expression have a single type.
                results.Add(ok ? new { index = i, ok = true, error = (string)null } : new { index = i, ok = false, error = err });
            }

            object frame = null;
            if (msg.Solve != false)
                frame = GhLifecycle.SolveDocument(doc, rhDoc, null);

            GhContext.Redraw();
            return new { type = disconnect ? "gh_disconnect_result" : "gh_connect_result", results = results.ToArray(), solveComplete = frame };
        }

        /// <summary>
        /// Looks up each target by GUID and delegates to TrySetValue. Items fail independently, so
        /// one bad id does not stop the rest.
        /// </summary>
        public static object SetValues(RhinoDoc rhDoc, EditorMessage msg)
        {
            if (!GhContext.TryGetDoc(out var doc))
                return new { type = "error", error = "Could not get GH document. Call gh_start first." };

            var results = new List<object>();
            var values = msg.Values ?? Array.Empty<GhValueSpec>();
            for (var i = 0; i < values.Length; i++)
            {
                var v = values[i];
                if (!Guid.TryParse(v.Id, out var guid))
                {
                    results.Add(new { index = i, ok = false, error = $"invalid id '{v.Id}'" });
                    continue;
                }
                var obj = doc.FindObject(guid, true);
                if (obj == null) { results.Add(new { index = i, ok = false, error = $"object {guid} not found" }); continue; }
                if (!TrySetValue(obj, v.Value, out var err)) { results.Add(new { index = i, ok = false, error = err }); continue; }
                // Only successful entries carry the normalized id; failures report just index and
                // error.
                results.Add(new { index = i, ok = true, id = guid.ToString(), error = (string)null });
            }

            object frame = null;
            if (msg.Solve != false)
                frame = GhLifecycle.SolveDocument(doc, rhDoc, null);

            GhContext.Redraw();
            return new { type = "gh_set_values_result", results = results.ToArray(), solveComplete = frame };
        }

        /// <summary>
        /// Resolves every id first and then removes the collected objects in one call. Invalid or
        /// unknown ids are reported but do not block the others, and an empty or missing id list is
        /// rejected before anything is touched.
        /// </summary>
        public static object Delete(EditorMessage msg)
        {
            if (!GhContext.TryGetDoc(out var doc))
                return new { type = "error", error = "Could not get GH document. Call gh_start first." };

            var ids = msg.Ids ?? Array.Empty<string>();
            if (ids.Length == 0)
                return new { type = "error", error = "ids is required" };

            var toDelete = new List<IGH_DocumentObject>();
            var deleted = new List<string>();
            var errors = new List<object>();
            foreach (var raw in ids)
            {
                if (!Guid.TryParse(raw, out var guid)) { errors.Add(new { id = raw, error = "invalid guid" }); continue; }
                var obj = doc.FindObject(guid, true);
                if (obj == null) { errors.Add(new { id = raw, error = "not found" }); continue; }
                toDelete.Add(obj);
                deleted.Add(guid.ToString());
            }

            // Removal and the follow-up solution run only when at least one object resolved;
            // otherwise only the redraws happen.
            if (toDelete.Count > 0)
            {
                doc.RemoveObjects(toDelete, false);
                doc.NewSolution(false);
            }
            GhContext.Redraw();
            // Also redraws the Rhino views; the null-conditional skips this when there is no
            // active Rhino document.
            RhinoDoc.ActiveDoc?.Views.Redraw();
            return new { type = "gh_delete_result", deleted = deleted.ToArray(), errors = errors.ToArray() };
        }

        /// <summary>
        /// Confirm must be exactly true, so null or false refuses before the document is even
        /// fetched.
        /// </summary>
        public static object Clear(EditorMessage msg)
        {
            if (msg.Confirm != true)
                return new { type = "error", error = "refusing to clear canvas without confirm=true" };

            if (!GhContext.TryGetDoc(out var doc))
                return new { type = "error", error = "Could not get GH document. Call gh_start first." };

            // A snapshot of the canvas objects is taken first; deletedCount is its size, and zero
            // objects skips the removal call.
            var all = new List<IGH_DocumentObject>(doc.Objects);
            if (all.Count > 0) doc.RemoveObjects(all, false);
            // Unlike Delete, the solve here is governed by the message's Solve flag and calls
            // NewSolution with true.
            if (msg.Solve != false) doc.NewSolution(true);
            GhContext.Redraw();
            return new { type = "gh_clear_result", deletedCount = all.Count };
        }

        /// <summary>
        /// The slider type is validated before anything is created, so a bad type leaves nothing on
        /// the canvas. Attributes must exist before Pivot can be set, because the position lives on
        /// the attributes object.
        /// </summary>
        private static bool TryPlaceSlider(GH_Document doc, GhSliderSpec spec, out GH_NumberSlider slider, out string error)
        {
            slider = null;
            // A blank type falls back to "float", so the error message below is reached only for a
            // non-blank, unknown type.
            if (!TryParseAccuracy(string.IsNullOrWhiteSpace(spec.SliderType) ? "float" : spec.SliderType, out var accuracy))
            {
                error = $"Invalid slider type '{spec.SliderType}'. Valid: 'float', 'int', 'even', 'odd'.";
                return false;
            }

            slider = new GH_NumberSlider();
            slider.CreateAttributes();
            // Min, Max and Value are cast to decimal and assigned in that order.
            slider.Slider.Minimum = (decimal)spec.Min;
            slider.Slider.Maximum = (decimal)spec.Max;
            slider.Slider.Value = (decimal)spec.Value;
            slider.Slider.Type = accuracy;
            // The nickname is set only when a name is given; otherwise the slider keeps its
            // default.
            if (!string.IsNullOrWhiteSpace(spec.Name))
                slider.NickName = spec.Name;
            slider.Attributes.Pivot = new PointF(spec.X, spec.Y);

            if (!doc.AddObject(slider, false, int.MaxValue))
            {
                error = "failed to add slider to document";
                return false;
            }
            error = "";
            return true;
        }

        /// <summary>
        /// A selector that parses as a GUID is used only for a component-server lookup and never
        /// reaches name resolution. Any other selector goes through GhContext.TryResolveProxy,
        /// which supplies its own error text on failure.
        /// </summary>
        private static bool TryPlaceComponent(GH_Document doc, GhComponentSpec spec, out IGH_DocumentObject obj, out string error)
        {
            obj = null;
            if (string.IsNullOrWhiteSpace(spec.Selector))
            {
                error = "component selector is required";
                return false;
            }

            if (Guid.TryParse(spec.Selector, out var guid))
            {
                obj = Instances.ComponentServer.EmitObject(guid);
                if (obj == null)
                {
                    error = $"No component with guid '{guid}'";
                    return false;
                }
            }
            else if (!GhContext.TryResolveProxy(spec.Selector, out var proxy, out error))
            {
                return false;
            }
            else
            {
                obj = proxy.CreateInstance();
                if (obj == null)
                {
                    error = $"Failed to instantiate '{spec.Selector}'";
                    return false;
                }
            }

            // Some objects may already have attributes, so they are created only when missing, and
            // the object is rejected if they are still absent.
            if (obj.Attributes == null)
                obj.CreateAttributes();
            if (obj.Attributes == null)
            {
                error = $"Failed to create attributes for '{spec.Selector}'";
                return false;
            }
            obj.Attributes.Pivot = new PointF(spec.X, spec.Y);
            if (!doc.AddObject(obj, false, int.MaxValue))
            {
                error = $"failed to add '{spec.Selector}' to document";
                return false;
            }
            error = "";
            return true;
        }

        /// <summary>
        /// Input is trimmed and lowercased with invariant culture, so " Int " becomes "int" and
        /// maps to Integer. "integer" is accepted as an alias. An unknown type returns false while
        /// still assigning Float, so the out value is always defined.
        /// </summary>
        private static bool TryParseAccuracy(string type, out GH_SliderAccuracy accuracy)
        {
            switch (type?.Trim().ToLowerInvariant())
            {
                case "float":
                case null:
                case "":
                    accuracy = GH_SliderAccuracy.Float;
                    return true;
                case "int":
                case "integer":
                    accuracy = GH_SliderAccuracy.Integer;
                    return true;
                case "even":
                    accuracy = GH_SliderAccuracy.Even;
                    return true;
                case "odd":
                    accuracy = GH_SliderAccuracy.Odd;
                    return true;
                default:
                    accuracy = GH_SliderAccuracy.Float;
                    return false;
            }
        }

        /// <summary>
        /// A component picks from its output list. A standalone param is its own output and accepts
        /// only an empty or null selector or "0"; any other index or name is an error.
        /// </summary>
        internal static bool TryResolveOutput(IGH_DocumentObject obj, string selector, out IGH_Param param, out string error)
        {
            param = null;
            error = "";

            if (obj is IGH_Component comp)
                return TryPickParam(comp.Params.Output, selector, "output", out param, out error);

            if (obj is IGH_Param plain)
            {
                if (string.IsNullOrEmpty(selector) || selector == "0")
                {
                    param = plain;
                    return true;
                }
                error = $"Object '{obj.InstanceGuid}' is a Param; expected '' or '0' for src, got '{selector}'";
                return false;
            }

            error = $"Object '{obj.InstanceGuid}' has no outputs";
            return false;
        }

        /// <summary>
        /// Mirrors TryResolveOutput, but a standalone param that GhContext.IsValueSource flags is
        /// refused as a destination before the selector is even checked.
        /// </summary>
        internal static bool TryResolveInput(IGH_DocumentObject obj, string selector, out IGH_Param param, out string error)
        {
            param = null;
            error = "";

            if (obj is IGH_Component comp)
                return TryPickParam(comp.Params.Input, selector, "input", out param, out error);

            if (obj is IGH_Param plain)
            {
                if (GhContext.IsValueSource(plain))
                {
                    error = $"destination '{plain.NickName}' is a value source, not an input";
                    return false;
                }
                if (string.IsNullOrEmpty(selector) || selector == "0")
                {
                    param = plain;
                    return true;
                }
                error = $"Object '{obj.InstanceGuid}' is a Param; expected '' or '0' for dst, got '{selector}'";
                return false;
            }

            error = $"Object '{obj.InstanceGuid}' has no inputs";
            return false;
        }

        /// <summary>
        /// Resolution order: an empty selector picks the first param, then an integer is used as an
        /// index, then Name is matched, then NickName, both case-insensitive. Every Name is tried
        /// before any NickName, so a Name match wins even over an earlier param whose NickName
        /// matches. A param whose name is all digits can never be reached by name.
        /// </summary>
        private static bool TryPickParam(IList<IGH_Param> list, string selector, string kind, out IGH_Param param, out string error)
        {
            param = null;
            error = "";

            if (string.IsNullOrEmpty(selector))
            {
                if (list.Count == 0) { error = $"Component has no {kind} params"; return false; }
                param = list[0];
                return true;
            }

            // Any integer-looking selector takes this path and never falls through to name
            // matching; with two params, "2" or "-1" yields an out-of-range error.
            if (int.TryParse(selector, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx))
            {
                if (idx < 0 || idx >= list.Count) { error = $"{kind} index {idx} out of range (count {list.Count})"; return false; }
                param = list[idx];
                return true;
            }

            foreach (var p in list)
            {
                if (string.Equals(p.Name, selector, StringComparison.OrdinalIgnoreCase))
                {
                    param = p;
                    return true;
                }
            }
            foreach (var p in list)
            {
                if (string.Equals(p.NickName, selector, StringComparison.OrdinalIgnoreCase))
                {
                    param = p;
                    return true;
                }
            }
            error = $"No {kind} named '{selector}'";
            return false;
        }

        /// <summary>
        /// Connecting is idempotent: a destination that already lists the source returns success
        /// without adding it again. Exceptions from AddSource become the error message.
        /// </summary>
        private static bool TryConnect(IGH_DocumentObject srcObj, string srcSel, IGH_DocumentObject dstObj, string dstSel, out string error)
        {
            if (!TryResolveOutput(srcObj, srcSel, out var src, out error))
                return false;
            if (!TryResolveInput(dstObj, dstSel, out var dst, out error))
                return false;

            if (dst.Sources.Contains(src))
                return true;

            try
            {
                dst.AddSource(src);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// RemoveSource is called whether or not the wire exists, so success means only that both
        /// params resolved.
        /// </summary>
        private static bool TryDisconnect(IGH_DocumentObject srcObj, string srcSel, IGH_DocumentObject dstObj, string dstSel, out string error)
        {
            if (!TryResolveOutput(srcObj, srcSel, out var src, out error))
                return false;
            if (!TryResolveInput(dstObj, dstSel, out var dst, out error))
                return false;

            dst.RemoveSource(src);
            return true;
        }

        /// <summary>
        /// Dispatches on the concrete object type, checking slider, then panel, then toggle. Any
        /// other type, including other params, is reported with its classified kind and nickname.
        /// </summary>
        private static bool TrySetValue(IGH_DocumentObject obj, JsonElement value, out string error)
        {
            error = "";
            if (obj is GH_NumberSlider slider)
            {
                if (!TryGetDouble(value, out var number))
                {
                    error = "slider value must be a number";
                    return false;
                }
                // The JSON number is converted from double to decimal before it is passed to
                // SetSliderValue.
                slider.SetSliderValue((decimal)number);
                return true;
            }

            if (obj is GH_Panel panel)
            {
                // A panel accepts any JSON value and never fails; for example 3.5 becomes the text
                // "3.5".
                panel.UserText = JsonValueToString(value);
                return true;
            }

            if (obj is GH_BooleanToggle toggle)
            {
                if (!TryGetBool(value, out var flag))
                {
                    error = "toggle value must be a boolean";
                    return false;
                }
                toggle.Value = flag;
                return true;
            }

            error = $"cannot set value on {GhContext.ClassifyKind(obj.GetType())} '{obj.NickName}'";
            return false;
        }

        /// <summary>
        /// Accepts JSON numbers and numeric strings parsed with invariant culture, so "2.5"
        /// succeeds but "2,5" fails. Every other kind, including null, is rejected.
        /// </summary>
        private static bool TryGetDouble(JsonElement value, out double number)
        {
            number = 0;
            switch (value.ValueKind)
            {
                case JsonValueKind.Number:
                    return value.TryGetDouble(out number);
                case JsonValueKind.String:
                    return double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Strings go through bool.TryParse, so "True" and "false" work but "yes" fails. Any
        /// nonzero number counts as true: 0.5 and -1 give true, and 0 gives false.
        /// </summary>
        private static bool TryGetBool(JsonElement value, out bool flag)
        {
            flag = false;
            switch (value.ValueKind)
            {
                case JsonValueKind.True: flag = true; return true;
                case JsonValueKind.False: return true;
                case JsonValueKind.String: return bool.TryParse(value.GetString(), out flag);
                case JsonValueKind.Number:
                    if (!value.TryGetDouble(out var d)) return false;
                    flag = Math.Abs(d) > 0;
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Strings come back unquoted, null and undefined become an empty string, and anything else
        /// uses the element's own text form.
        /// </summary>
        private static string JsonValueToString(JsonElement value)
        {
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? "",
                JsonValueKind.Undefined => "",
                JsonValueKind.Null => "",
                _ => value.ToString(),
            };
        }

        /// <summary>
        /// The key map is checked before any GUID parsing, so a GUID-shaped key placed in this
        /// message refers to the placed object rather than to a document object. Only non-map keys
        /// that parse as GUIDs are looked up in the document; anything else is an unknown key.
        /// </summary>
        private static bool TryResolveKeyed(string key, Dictionary<string, IGH_DocumentObject> map, GH_Document doc, out IGH_DocumentObject obj, out string error)
        {
            obj = null;
            error = "";
            if (string.IsNullOrWhiteSpace(key))
            {
                error = "missing key";
                return false;
            }
            if (map.TryGetValue(key, out obj))
                return true;
            if (Guid.TryParse(key, out var guid))
            {
                obj = doc.FindObject(guid, true);
                if (obj != null)
                    return true;
                error = $"object {guid} not found";
                return false;
            }
            error = $"unknown key '{key}'";
            return false;
        }
    }
}
