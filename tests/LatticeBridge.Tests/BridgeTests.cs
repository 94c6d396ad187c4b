/*
 * Exercises the bridge from outside. One test loads the plug-in as the host does and makes real
 * HTTP POSTs over loopback. It checks the JSON content type and a get_commands reply, and it
 * checks that a request carrying a web page's Origin is refused with 403 and changes nothing. The
 * other test feeds malformed and failing messages straight to MessageRouter.Handle.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Rhino;
using Xunit;

// The stand-in Rhino and Grasshopper are process-wide (active document, canvas), as in Rhino.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LatticeBridge.Tests;

public class BridgeTests
{
    /// <summary>
    /// Shared by the other test classes: it parses the router's reply so assertions can read its
    /// fields.
    /// </summary>
    internal static JsonElement Send(RhinoDoc doc, string json) => JsonDocument.Parse(MessageRouter.Handle(doc, json)).RootElement;

    [Fact]
    public async Task PlugInLoadedAtStartupAnswersAPostOverLoopback()
    {
        // Binding to port 0 lets the OS pick a free port. The test reads that port and releases it
        // for the plug-in.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // The requests below go to this port, so the plug-in loaded next has to listen on the port
        // this variable names.
        Environment.SetEnvironmentVariable("LATTICE_BRIDGE_PORT", port.ToString());
        // The final check reads the selection through RhinoDoc.ActiveDoc, so the example document
        // is built first.
        ExampleDocument.Create();
        var plugIn = new LatticeBridgePlugIn();
        // LoadAtStartup fails unless the plug-in loads at start-up and its OnLoad succeeds; the
        // message it returns becomes the assertion text.
        Assert.True(plugIn.LoadAtStartup(out var error), error);
        try
        {
            using var http = new HttpClient();
            var response = await http.PostAsync($"http://127.0.0.1:{port}/", new StringContent("""{"type":"get_commands","filter":"sel"}"""));
            Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);
            var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            Assert.Equal("get_commands_result", reply.GetProperty("type").GetString());
            Assert.Equal(["SelAll", "SelNone"], reply.GetProperty("commands").EnumerateArray().Select(c => c.GetString()));

            var fromPage = new StringContent("""{"type":"run_command","command":"_SelAll"}""");
            fromPage.Headers.Add("Origin", "http://example.com");
            // The same kind of request, but carrying an Origin header, is refused with 403. The
            // empty selection afterwards shows _SelAll never ran.
            Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsync($"http://127.0.0.1:{port}/", fromPage)).StatusCode);
            Assert.Empty(RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false));
        }
        finally
        {
            // In finally, so OnShutdown runs even when an assertion throws.
            plugIn.Shutdown();
        }
    }

    /// <summary>
    /// The test matches with Contains because two of these texts come from the runtime: the JSON
    /// parser's message, and the null-reference message raised when get_selection meets a null
    /// document.
    /// </summary>
    [Theory]
    [InlineData("{not json", "invalid")]
    [InlineData("""{"limit":3}""", "Message has no type.")]
    [InlineData("""{"type":"make_coffee"}""", "Unknown message type: make_coffee")]
    [InlineData("""{"type":"get_selection"}""", "Object reference")]
    public void RouterRepliesErrorForBadJsonMissingOrUnknownTypeAndAFailingCall(string json, string message)
    {
        var reply = Send(null, json);
        Assert.Equal("error", reply.GetProperty("type").GetString());
        Assert.Contains(message, reply.GetProperty("message").GetString());
    }
}
