/*
 * Checks the Grasshopper operations through the router. The constructor installs a new, empty
 * canvas per test, so no document exists until gh_start. PlaceGraph builds a five-object graph
 * without solving, and the tests wire, set, delete or clear it. Helpers flatten solve frames into
 * "nickname: text" lines and per-item results into their error texts. These operations report
 * failure in an error field rather than the router's message field.
 */
using System.Text.Json;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Xunit;

namespace LatticeBridge.Tests;

public class GhJobTests
{
    /// <summary>
    /// One test expects this guid, given as a selector, to place a Panel.
    /// </summary>
    private const string PanelGuid = "55fe45ae-adf9-461a-bc05-8aeb050b870d";
    private readonly RhinoDoc doc = ExampleDocument.Create();

    /// <summary>
    /// The canvas is process-wide, so each test replaces it to start empty whatever earlier tests
    /// left.
    /// </summary>
    public GhJobTests() => Instances.ActiveCanvas = new GH_Canvas();

    private JsonElement Send(string json) => BridgeTests.Send(doc, json);

    // Starts Grasshopper and places slider s, Addition add, Construct Point pt, a panel and a toggle; returns their ids by key.
    private Dictionary<string, string> PlaceGraph()
    {
        Send("""{"type":"gh_start"}""");
        // The slider gets only a maximum of 10. With solve false the reply's solveComplete is
        // null.
        var reply = Send("""
            {"type":"gh_apply_graph","sliders":[{"key":"s","max":10}],"components":[{"key":"add","selector":"Addition"},
             {"key":"pt","selector":"Pt"},{"key":"panel","selector":"Panel"},{"key":"tog","selector":"Boolean Toggle"}],"solve":false}
            """);
        Assert.Equal(JsonValueKind.Null, reply.GetProperty("solveComplete").ValueKind);
        // Placed entries pair each key with the new object's id, so later wires and pairs can name
        // objects by id.
        return reply.GetProperty("placed").EnumerateArray().ToDictionary(p => p.GetProperty("key").GetString(), p => p.GetProperty("id").GetString());
    }

    private static string[] Texts(JsonElement frame) =>
        frame.GetProperty("messages").EnumerateArray().Select(m => m.GetProperty("nickName").GetString() + ": " + m.GetProperty("text").GetString()).ToArray();

    /// <summary>
    /// Successful items carry a null error, so these arrays hold nulls where an edit worked.
    /// </summary>
    private static string[] Errors(JsonElement results) =>
        results.EnumerateArray().Select(r => r.GetProperty("error").GetString()).ToArray();

    /// <summary>
    /// Before gh_start the fresh canvas has no document, so every graph edit fails and asks for
    /// gh_start.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"gh_connect","pairs":[]}""")]
    [InlineData("""{"type":"gh_set_values","values":[]}""")]
    [InlineData("""{"type":"gh_delete","ids":["x"]}""")]
    [InlineData("""{"type":"gh_clear","confirm":true}""")]
    public void GraphEditsBeforeGhStartAskForIt(string json)
    {
        var reply = Send(json);
        Assert.Equal("error", reply.GetProperty("type").GetString());
        Assert.EndsWith("Call gh_start first.", reply.GetProperty("error").GetString());
    }

    [Fact]
    public void GhStartOpensADocumentOnTheCanvasOnlyWhenThereIsACanvas()
    {
        var start = Send("""{"type":"gh_start"}""");
        Assert.True(start.GetProperty("ok").GetBoolean());
        Assert.True(Send("""{"type":"get_context"}""").GetProperty("grasshopper").GetProperty("active_document").GetBoolean());

        // With no canvas, gh_start cannot create a document and errors. The next test's
        // constructor puts a canvas back.
        Instances.ActiveCanvas = null;
        Assert.Equal("error", Send("""{"type":"gh_start"}""").GetProperty("type").GetString());
    }

    [Fact]
    public void ApplyGraphPlacesSlidersAndComponentsAndReportsBadSpecs()
    {
        // Slider specs cover each type, an invalid type, a missing key and a repeated key.
        // Components are named by lowercase name, nickname, guid, unknown name and a guid no
        // component has.
        var reply = Send($$"""
            {"type":"gh_apply_graph",
             "sliders":[{"key":"f"},{"key":"i","sliderType":"int"},{"key":"e","sliderType":"even"},{"key":"o","sliderType":"odd"},
                        {"key":"w","sliderType":"weird"},{"name":"nokey"},{"key":"f"}],
             "components":[{"key":"add","selector":"addition"},{"key":"pt","selector":"Pt"},{"key":"panel","selector":"{{PanelGuid}}"},
                           {"key":"zz","selector":"Nope"},{"key":"g","selector":"00000000-0000-0000-0000-000000000001"}]}
            """);
        // Placed entries follow request order, sliders first; the failed specs are absent, and the
        // guid-selected component classifies as Panel.
        Assert.Equal(["f:Slider", "i:Slider", "e:Slider", "o:Slider", "add:Component", "pt:Component", "panel:Panel"],
            reply.GetProperty("placed").EnumerateArray().Select(p => p.GetProperty("key").GetString() + ":" + p.GetProperty("kind").GetString()));
        Assert.Equal(["Invalid slider type 'weird'. Valid: 'float', 'int', 'even', 'odd'.", "slider is missing key", "duplicate key",
                "No component named 'Nope'", "No component with guid '00000000-0000-0000-0000-000000000001'"],
            Errors(reply.GetProperty("errors")));
    }

    [Fact]
    public void ApplyGraphWiresByKeyOrIdAndItsSolveFrameListsUnwiredInputs()
    {
        var ids = PlaceGraph();
        // Wires mix a key defined in this message ("a") with ids of existing objects. Inputs are
        // picked by name "A", index "1", name "x coordinate" and the out-of-range index "5".
        var reply = Send($$"""
            {"type":"gh_apply_graph","sliders":[{"key":"a"}],
             "wires":[{"srcKey":"a","dstKey":"{{ids["add"]}}","dst":"A"},{"srcKey":"{{ids["s"]}}","dstKey":"{{ids["add"]}}","dst":"1"},
                      {"srcKey":"{{ids["add"]}}","src":"R","dstKey":"{{ids["pt"]}}","dst":"x coordinate"},
                      {"srcKey":"a","dstKey":"{{ids["pt"]}}","dst":"5"},{"srcKey":"nothing","dstKey":"a"}]}
            """);
        // One result per wire in request order. Index 5 fails because Construct Point has three
        // inputs.
        Assert.Equal([null, null, null, "input index 5 out of range (count 3)", "unknown key 'nothing'"], Errors(reply.GetProperty("wires")));
        var frame = reply.GetProperty("solveComplete");
        // Five objects from PlaceGraph plus slider a.
        Assert.Equal(6, frame.GetProperty("objectCount").GetInt32());
        // Solving happens here because solve is not false. Add has both inputs wired, so only
        // Construct Point's Y and Z report missing data.
        Assert.Equal(["Pt: Input parameter Y failed to collect data", "Pt: Input parameter Z failed to collect data"], Texts(frame));
    }

    [Fact]
    public void ConnectAndDisconnectPairsByIdReportingEachBadPair()
    {
        var ids = PlaceGraph();
        // Pairs without src or dst still connect: s reaches Add's input A, as the later disconnect
        // shows. Add with two inputs rejects index 2, and a toggle cannot be a destination.
        var reply = Send($$"""
            {"type":"gh_connect","pairs":[{"srcId":"{{ids["s"]}}","dstId":"{{ids["add"]}}"},{"srcId":"{{ids["add"]}}","dstId":"{{ids["panel"]}}"},
             {"srcId":"bad","dstId":"{{ids["add"]}}"},{"srcId":"{{ids["s"]}}","dstId":"00000000-0000-0000-0000-000000000001"},
             {"srcId":"{{ids["s"]}}","dstId":"{{ids["add"]}}","dst":"2"},{"srcId":"{{ids["s"]}}","dstId":"{{ids["tog"]}}"}]}
            """);
        Assert.Equal([null, null, "invalid srcId 'bad'", "destination 00000000-0000-0000-0000-000000000001 not found",
                "input index 2 out of range (count 2)", "destination 'Toggle' is a value source, not an input"],
            Errors(reply.GetProperty("results")));
        Assert.DoesNotContain("Add: Input parameter A failed to collect data", Texts(reply.GetProperty("solveComplete")));
        // Two wires remain: s to Add and Add to the panel.
        Assert.Equal(2, Send("""{"type":"get_context"}""").GetProperty("grasshopper").GetProperty("connection_count").GetInt32());

        // Disconnect takes the same pair shape and its solve frame shows A unfed again.
        var disconnect = Send($$"""{"type":"gh_disconnect","pairs":[{"srcId":"{{ids["s"]}}","dstId":"{{ids["add"]}}","dst":"A"}]}""");
        Assert.Equal("gh_disconnect_result", disconnect.GetProperty("type").GetString());
        Assert.Contains("Add: Input parameter A failed to collect data", Texts(disconnect.GetProperty("solveComplete")));
        Assert.Equal(1, Send("""{"type":"get_context"}""").GetProperty("grasshopper").GetProperty("connection_count").GetInt32());
    }

    [Fact]
    public void SetValuesSetsSliderPanelAndToggleAndReportsWrongKindOrValue()
    {
        var ids = PlaceGraph();
        // Values apply in order: 7.5, then "2" as a numeric string, so the slider ends at 2. The
        // later items test a component, a non-numeric string and a non-boolean toggle value.
        var reply = Send($$"""
            {"type":"gh_set_values","values":[{"id":"{{ids["s"]}}","value":7.5},{"id":"{{ids["s"]}}","value":"2"},
             {"id":"{{ids["panel"]}}","value":"hello"},{"id":"{{ids["tog"]}}","value":true},
             {"id":"{{ids["add"]}}","value":1},{"id":"{{ids["s"]}}","value":"abc"},{"id":"{{ids["tog"]}}","value":[1]}]}
            """);
        Assert.Equal([null, null, null, null, "cannot set value on Component 'Add'", "slider value must be a number", "toggle value must be a boolean"],
            Errors(reply.GetProperty("results")));
        var gh = Instances.ActiveCanvas.Document;
        // The value is a decimal, and 2 is within the slider's 0 to 10 range.
        Assert.Equal(2m, ((GH_NumberSlider)gh.FindObject(Guid.Parse(ids["s"]), true)).Slider.Value);
        Assert.Equal("hello", ((GH_Panel)gh.FindObject(Guid.Parse(ids["panel"]), true)).UserText);
        Assert.True(((GH_BooleanToggle)gh.FindObject(Guid.Parse(ids["tog"]), true)).Value);
    }

    [Fact]
    public void DeleteRemovesGivenIdsAndReportsTheRest()
    {
        var ids = PlaceGraph();
        var reply = Send($$"""{"type":"gh_delete","ids":["{{ids["add"]}}","bad","00000000-0000-0000-0000-000000000001"]}""");
        // Deleted ids come back as sent, and each bad id gets its own error.
        Assert.Equal([ids["add"]], reply.GetProperty("deleted").EnumerateArray().Select(d => d.GetString()));
        Assert.Equal(["invalid guid", "not found"], Errors(reply.GetProperty("errors")));
        // Four of PlaceGraph's five objects remain.
        Assert.Equal(4, Send("""{"type":"get_context"}""").GetProperty("grasshopper").GetProperty("object_count").GetInt32());
        Assert.Equal("ids is required", Send("""{"type":"gh_delete"}""").GetProperty("error").GetString());
    }

    [Fact]
    public void ClearEmptiesTheCanvasOnlyWhenConfirmed()
    {
        PlaceGraph();
        // Clearing without confirm is refused. Confirmed, it reports all five deleted, and
        // gh_start then finds the same, now empty, document.
        Assert.Equal("error", Send("""{"type":"gh_clear"}""").GetProperty("type").GetString());
        Assert.Equal(5, Send("""{"type":"gh_clear","confirm":true}""").GetProperty("deletedCount").GetInt32());
        Assert.Equal(0, Send("""{"type":"gh_start"}""").GetProperty("objectCount").GetInt32());
    }

    [Fact]
    public void ClassifyKindNamesSpecialParamsBeforePlainParams()
    {
        // Sliders and toggles are params too, so their specific kinds must be tested before Param.
        // An unrelated type falls through to Object.
        Assert.Equal("Slider", GhContext.ClassifyKind(typeof(GH_NumberSlider)));
        Assert.Equal("Toggle", GhContext.ClassifyKind(typeof(GH_BooleanToggle)));
        Assert.Equal("Param", GhContext.ClassifyKind(typeof(GH_Param)));
        Assert.Equal("Object", GhContext.ClassifyKind(typeof(string)));
    }
}
