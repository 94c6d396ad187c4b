/*
 * Checks the document operations against the example document through the router. Each test gets a
 * fresh document with five objects, one of them hidden and one locked. Small helpers turn replies
 * into a comma-joined list of names or into an object's guid. Several tests chain operations, such
 * as set_selection and then get_selection, or set_camera and then get_context, to check that a
 * change is visible to later requests.
 */
using System.Text.Json;
using Grasshopper;
using Rhino;
using Xunit;

namespace LatticeBridge.Tests;

public class DocumentJobTests
{
    /// <summary>
    /// xUnit builds a new instance for every test method, so each test starts from a freshly built
    /// example document.
    /// </summary>
    private readonly RhinoDoc doc = ExampleDocument.Create();

    private JsonElement Send(string json) => BridgeTests.Send(doc, json);

    /// <summary>
    /// Names are joined in reply order, so the assertions also check order.
    /// </summary>
    private static string Names(JsonElement objects) =>
        string.Join(",", objects.EnumerateArray().Select(o => o.GetProperty("name").GetString()));

    /// <summary>
    /// Listing uses the default filters, which leave out hidden and locked objects. IdOf therefore
    /// works only for Corner, WallA and Door.
    /// </summary>
    private string IdOf(string name) =>
        Send($$"""{"type":"list_objects","names":["{{name}}"]}""").GetProperty("objects")[0].GetProperty("guid").GetString();

    [Fact]
    public void GetContextSummarisesSelectionViewportDocumentAndGrasshopper()
    {
        // A canvas with no document, so get_context reports no active Grasshopper document.
        Instances.ActiveCanvas = new GH_Canvas();
        Send("""{"type":"set_selection","names":["Door"]}""");
        var context = Send("""{"type":"get_context"}""");
        Assert.Equal("Door", Names(context.GetProperty("selection")));
        Assert.Equal("Perspective", context.GetProperty("viewport").GetProperty("name").GetString());
        // All five objects count, hidden and locked included. The test expects three layers
        // although ExampleDocument adds two.
        Assert.Equal(5, context.GetProperty("document").GetProperty("object_count").GetInt32());
        Assert.Equal(3, context.GetProperty("document").GetProperty("layer_count").GetInt32());
        Assert.False(context.GetProperty("grasshopper").GetProperty("active_document").GetBoolean());
    }

    /// <summary>
    /// Results follow document order, not request order. With names Door, Marker, Corner the reply
    /// is Corner,Door, because Marker is hidden.
    /// </summary>
    [Theory]
    [InlineData("""{"layer":"Walls::Doors"}""", "Door")]
    [InlineData("""{"layer":"Walls"}""", "Corner,WallA")]
    [InlineData("""{"layer":"Walls","includeHidden":true}""", "Corner,WallA,Marker")]
    [InlineData("""{"names":["Door","Marker","Corner"]}""", "Corner,Door")]
    [InlineData("""{"geometryType":"Curve","includeLocked":true}""", "WallA,WallB,Door")]
    public void ListObjectsFiltersByLayerNamesTypeAndVisibility(string fields, string expected)
    {
        // fields[1..] drops the fields' opening brace so they splice after the type:
        // {"layer":"Walls"} becomes {"type":"list_objects","layer":"Walls"}.
        var reply = Send("""{"type":"list_objects",""" + fields[1..]);
        Assert.Equal("list_objects_result", reply.GetProperty("type").GetString());
        Assert.Equal(expected, Names(reply.GetProperty("objects")));
    }

    [Fact]
    public void ListObjectsTruncatesAtLimitAndWarnsOfUnknownTypeAndLayer()
    {
        // Three objects pass the default filters, so a limit of 2 returns two and sets truncated.
        // An absent limit arrives as 0, and the other requests still get every match.
        var limited = Send("""{"type":"list_objects","limit":2}""");
        Assert.True(limited.GetProperty("truncated").GetBoolean());
        Assert.Equal(2, limited.GetProperty("count").GetInt32());

        var unknown = Send("""{"type":"list_objects","geometryType":"nurb","layer":"Roof"}""");
        // Both problems are reported in one warning string. Neither narrows the result, so the
        // reply holds every visible, unlocked object.
        Assert.Equal("Unknown geometryType: nurb. Returning all object types unfiltered. Layer not found: Roof", unknown.GetProperty("warning").GetString());
        Assert.Equal("Corner,WallA,Door", Names(unknown.GetProperty("objects")));
    }

    [Fact]
    public void RunCommandAddsAPointAndReportsAnUnknownCommand()
    {
        var point = Send("""{"type":"run_command","command":"_Point 1,2,3"}""");
        Assert.True(point.GetProperty("ok").GetBoolean());
        Assert.StartsWith("Added object", point.GetProperty("output").GetString());
        // The lowercase type still matches points, and hidden Marker is left out. The added point
        // has no name, hence the empty entry after the comma.
        Assert.Equal("Corner,", Names(Send("""{"type":"list_objects","geometryType":"point"}""").GetProperty("objects")));

        var unknown = Send("""{"type":"run_command","command":"Frobnicate"}""");
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        // The output text ends with a newline.
        Assert.Equal("Unknown command: Frobnicate\n", unknown.GetProperty("output").GetString());
    }

    /// <summary>
    /// Leading underscore and hyphen are stripped before matching, so both filters give the same
    /// two commands.
    /// </summary>
    [Theory]
    [InlineData("sel")]
    [InlineData("_-sel")]
    public void GetCommandsFiltersNamesWithPrefixStripped(string filter)
    {
        var reply = Send($$"""{"type":"get_commands","filter":"{{filter}}"}""");
        Assert.Equal(["SelAll", "SelNone"], reply.GetProperty("commands").EnumerateArray().Select(c => c.GetString()));
    }

    [Fact]
    public void SetSelectionReplacesAddsAndClears()
    {
        // Selecting everything first shows that the next set_selection, with no mode, replaces the
        // selection rather than adding to it.
        Send("""{"type":"run_command","command":"SelAll"}""");
        Send("""{"type":"set_selection","names":["Door"]}""");
        Send($$"""{"type":"set_selection","mode":"add","ids":["{{IdOf("Corner")}}"]}""");
        // Layer Walls with type curve matches WallA and the locked WallB: 2. Door sits on
        // Walls::Doors and is not matched by its parent layer here.
        var byLayer = Send("""{"type":"set_selection","mode":"add","layer":"Walls","geometryType":"curve"}""");
        Assert.Equal(2, byLayer.GetProperty("matched").GetInt32());
        Assert.Equal("Corner,WallA,WallB,Door", Names(Send("""{"type":"get_selection"}""").GetProperty("selection")));

        Send("""{"type":"set_selection","mode":"clear"}""");
        Assert.Equal("", Names(Send("""{"type":"get_selection"}""").GetProperty("selection")));
    }

    [Fact]
    public void SetSelectionWarnsOfBadIdsAndLayerAndRejectsAnInvalidMode()
    {
        // Each bad input yields its own warning, in a fixed order: malformed ids, well-formed ids
        // matching nothing, then the missing layer. The reply is not an error.
        var reply = Send("""{"type":"set_selection","ids":["zz","00000000-0000-0000-0000-000000000001"],"layer":"Roof"}""");
        Assert.Equal(0, reply.GetProperty("matched").GetInt32());
        Assert.Equal(["Malformed GUID(s) skipped: zz", "1 GUID(s) did not match any object", "Layer not found: Roof"],
            reply.GetProperty("warnings").EnumerateArray().Select(w => w.GetString()));
        // An unknown mode, unlike bad ids, makes the whole reply an error.
        Assert.Equal("error", Send("""{"type":"set_selection","mode":"toggle"}""").GetProperty("type").GetString());
    }

    [Fact]
    public void SetCameraChangesWhatGetContextReports()
    {
        var reply = Send("""{"type":"set_camera","location":[1,2,3],"target":[4,5,6],"up":[0,1,0],"lensLength":35,"projection":"parallel"}""");
        Assert.True(reply.GetProperty("ok").GetBoolean());
        var camera = Send("""{"type":"get_context"}""").GetProperty("viewport").GetProperty("camera");
        // Whole-number coordinates come back as integers, so raw text compares exactly.
        Assert.Equal("[1,2,3]", camera.GetProperty("location").GetRawText());
        Assert.Equal("[4,5,6]", camera.GetProperty("target").GetRawText());
        Assert.Equal("[0,1,0]", camera.GetProperty("up").GetRawText());
        Assert.Equal(35, camera.GetProperty("lens_length").GetDouble());
        Assert.Equal("parallel", camera.GetProperty("projection").GetString());
    }

    [Theory]
    [InlineData("""{"type":"set_camera","projection":"fisheye"}""", "Unknown projection: fisheye")]
    [InlineData("""{"type":"set_camera","boxMin":[5,5,5],"boxMax":[0,0,0]}""", "boxMin/boxMax do not form a valid bounding box.")]
    [InlineData("""{"type":"zoom_to","layer":"Roof"}""", "Layer not found: Roof")]
    [InlineData("""{"type":"zoom_to","ids":["zz"]}""", "No valid objects found to zoom to.")]
    [InlineData("""{"type":"undo_record_end"}""", "recordSerial is required")]
    public void CameraZoomAndUndoRejectBadArguments(string json, string message)
    {
        var reply = Send(json);
        Assert.Equal("error", reply.GetProperty("type").GetString());
        Assert.Equal(message, reply.GetProperty("message").GetString());
    }

    [Fact]
    public void ZoomToFramesObjectsByIdsOrLayer()
    {
        var byId = Send($$"""{"type":"zoom_to","ids":["{{IdOf("Door")}}"]}""");
        Assert.Equal("Zoomed to 1 object(s).", byId.GetProperty("message").GetString());
        // Door runs from (4,0,0) to (5,0,0), so framing it puts the camera target at the box
        // centre (4.5,0,0).
        Assert.Equal("[4.5,0,0]", Send("""{"type":"get_context"}""").GetProperty("viewport").GetProperty("camera").GetProperty("target").GetRawText());

        var byLayer = Send("""{"type":"zoom_to","layer":"Walls"}""");
        // Four objects, because zoom_to counts hidden Marker and locked WallB, unlike
        // list_objects' defaults; Door on the sublayer is not counted.
        Assert.Equal("Zoomed to 4 object(s) on layer \"Walls\".", byLayer.GetProperty("message").GetString());
    }

    [Fact]
    public void UndoRecordClosesWithItsSerialOnce()
    {
        // Ending the record once succeeds; a second end with the same serial reports ok false
        // instead of an error.
        var serial = Send("""{"type":"undo_record_begin","description":"turn"}""").GetProperty("record_serial").GetUInt32();
        var end = $$"""{"type":"undo_record_end","recordSerial":{{serial}}}""";
        Assert.True(Send(end).GetProperty("ok").GetBoolean());
        Assert.False(Send(end).GetProperty("ok").GetBoolean());
    }
}
