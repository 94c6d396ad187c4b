using System.Net;
using System.Text;
using Rhino;
using Rhino.PlugIns;

namespace LatticeBridge;

/// <summary>
/// The plug-in Rhino loads at start-up. It serves the editor over loopback HTTP on
/// <c>http://127.0.0.1:&lt;LATTICE_BRIDGE_PORT, default 8765&gt;/</c>: each POST body is one
/// message, handled on Rhino's UI thread, and its reply is the response body. A request that a
/// browser sends for a web page (it carries an Origin header) is refused with 403.
/// </summary>
public class LatticeBridgePlugIn : PlugIn
{
    private HttpListener listener;

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    public string Url { get; private set; }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        // An unset variable gives port 8765. Only loopback is bound, so other machines cannot
        // reach the listener.
        Url = $"http://127.0.0.1:{Environment.GetEnvironmentVariable("LATTICE_BRIDGE_PORT") ?? "8765"}/";
        listener = new HttpListener();
        try
        {
            listener.Prefixes.Add(Url);
            // If the port is taken, Start throws and the plug-in fails to load with a dialog;
            // nothing serves.
            listener.Start();
        }
        catch (Exception ex)
        {
            errorMessage = "LatticeBridge could not listen on " + Url + ": " + ex.Message;
            return LoadReturnCode.ErrorShowDialog;
        }
        // The loop runs on a pool thread so OnLoad returns at once.
        Task.Run(ServeAsync);
        return LoadReturnCode.Success;
    }

    /// <summary>
    /// Closing ends IsListening and makes the pending GetContextAsync throw, which lets
    /// ServeAsync's loop exit.
    /// </summary>
    protected override void OnShutdown() => listener?.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            try
            {
                await ReplyAsync(await listener.GetContextAsync());
            }
            catch (Exception)
            {
                // The listener was closed, or the editor went away before its reply.
            }
        }
    }

    private static async Task ReplyAsync(HttpListenerContext context)
    {
        // Browsers name the page behind a request in Origin; the editor and curl send none, so no web page drives Rhino.
        if (context.Request.Headers["Origin"] != null)
        {
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.Close();
            return;
        }

        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            body = await reader.ReadToEndAsync();

        // With RunContinuationsAsynchronously, the code after the await does not run inline on the
        // UI thread inside SetResult.
        var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Handle catches its own exceptions, so the reply is always set and the await below never
        // hangs.
        RhinoApp.InvokeOnUiThread(() => reply.SetResult(MessageRouter.Handle(RhinoDoc.ActiveDoc, body)));
        var bytes = Encoding.UTF8.GetBytes(await reply.Task);

        context.Response.ContentType = "application/json";
        // The length is the UTF-8 byte count, which can exceed the string's length in characters.
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }
}
