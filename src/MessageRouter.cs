/*
 * Turns one JSON request text into one JSON reply text. It deserializes the text into an
 * EditorMessage, picks an operation by its type, and passes that operation only the fields it
 * reads. It then serializes whatever object the operation returns. Any failure on the way becomes
 * an error reply instead of an exception, so a caller always gets JSON back.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Rhino;

namespace LatticeBridge;

/// <summary>
/// One editor message in, one reply out, both JSON text. Unreadable JSON, a missing or unknown
/// type and an exception from an operation all reply <c>{"type": "error", "message": ...}</c>.
/// </summary>
public static class MessageRouter
{
    /// <summary>
    /// Web defaults read camelCase names without regard to case, so "includeHidden" fills
    /// IncludeHidden, and they also accept numbers written as JSON strings.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Reply member names are written as declared, so anonymous fields such as record_serial or
    /// objectCount keep that spelling. The relaxed encoder leaves characters like &lt;, &gt; and
    /// &amp; and non-ASCII text unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string Handle(RhinoDoc doc, string json)
    {
        try
        {
            // Text that is not JSON throws here and is caught below. The literal null yields a
            // null message, which the switch sends to the no-type reply.
            var msg = JsonSerializer.Deserialize<EditorMessage>(json, ReadOptions);
            // gh_connect and gh_disconnect share one operation, and true asks it to disconnect.
            // Because the reply is typed object, the serializer writes each result by its runtime
            // type.
            object reply = msg?.Type switch
            {
                "get_context" => DocumentTools.GetContext(doc),
                "list_objects" => DocumentTools.ListObjects(doc, msg.Names, msg.Layer, msg.GeometryType, msg.IncludeHidden, msg.IncludeLocked, msg.Limit),
                "run_command" => DocumentTools.RunCommand(doc, msg.Command),
                "get_commands" => DocumentTools.GetCommands(msg.Filter),
                "get_selection" => DocumentTools.GetSelection(doc),
                "set_selection" => DocumentTools.SetSelection(doc, msg.Ids, msg.Names, msg.Layer, msg.GeometryType, msg.Mode),
                "set_camera" => DocumentTools.SetCamera(doc, msg.Location, msg.Target, msg.Up, msg.LensLength, msg.Projection, msg.BoxMin, msg.BoxMax),
                "zoom_to" => DocumentTools.ZoomTo(doc, msg.Ids, msg.Layer),
                "undo_record_begin" => DocumentTools.UndoRecordBegin(doc, msg.Description),
                "undo_record_end" => DocumentTools.UndoRecordEnd(doc, msg.RecordSerial),
                "gh_start" => GhLifecycle.Start(doc),
                "gh_apply_graph" => GhGraphOps.ApplyGraph(doc, msg),
                "gh_connect" => GhGraphOps.Connect(doc, msg, false),
                "gh_disconnect" => GhGraphOps.Connect(doc, msg, true),
                "gh_set_values" => GhGraphOps.SetValues(doc, msg),
                "gh_delete" => GhGraphOps.Delete(msg),
                "gh_clear" => GhGraphOps.Clear(msg),
                null or "" => new { type = "error", message = "Message has no type." },
                _ => new { type = "error", message = "Unknown message type: " + msg.Type }
            };
            return JsonSerializer.Serialize(reply, WriteOptions);
        }
        catch (Exception ex)
        {
            // Only the exception's message text goes back; a serialization failure above also ends
            // here.
            return JsonSerializer.Serialize(new { type = "error", message = ex.Message }, WriteOptions);
        }
    }
}
