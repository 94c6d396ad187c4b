// Stand-in for Rhino 8's RhinoCommon (no registry serves it, and Rhino cannot run here): the
// document, the application's command window and its UI thread, kept in memory.
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino;

public enum UnitSystem { Millimeters }

public static class RhinoMath
{
    public const int UnsetIntIndex = int.MinValue;
}

public class RhinoDoc
{
    private static readonly List<RhinoDoc> open = new();
    private static uint lastSerial;
    private uint lastUndoSerial, openUndoRecord;

    public static RhinoDoc ActiveDoc { get; private set; }

    public static RhinoDoc Create()
    {
        var doc = new RhinoDoc { RuntimeSerialNumber = ++lastSerial };
        doc.Layers.Add("Default");
        open.Add(doc);
        return ActiveDoc = doc;
    }

    internal static RhinoDoc FromRuntimeSerialNumber(uint serial) => open.Find(d => d.RuntimeSerialNumber == serial);

    public uint RuntimeSerialNumber { get; private init; }
    public string Name { get; }
    public string Path { get; }
    public UnitSystem ModelUnitSystem { get; } = UnitSystem.Millimeters;
    public double ModelAbsoluteTolerance { get; } = 0.001;
    public bool IsHeadless { get; }
    public LayerTable Layers { get; } = new();
    public ObjectTable Objects { get; } = new();
    public ViewTable Views { get; } = new();

    public uint BeginUndoRecord(string description) => openUndoRecord = ++lastUndoSerial;

    public bool EndUndoRecord(uint undoRecordSerialNumber)
    {
        if (undoRecordSerialNumber != openUndoRecord) return false;
        openUndoRecord = 0;
        return true;
    }
}

public static class RhinoApp
{
    private static readonly object uiThread = new();
    private static readonly List<string> captured = new();

    public static bool CommandWindowCaptureEnabled { get; set; }

    /// <summary>
    /// Text is kept only while capture is on and is otherwise dropped, whereas Rhino always shows
    /// it in the command window.
    /// </summary>
    public static void WriteLine(string message)
    {
        if (CommandWindowCaptureEnabled) captured.Add(message + "\n");
    }

    public static string[] CapturedCommandWindowStrings(bool clearBuffer)
    {
        var lines = captured.ToArray();
        if (clearBuffer) captured.Clear();
        return lines;
    }

    public static bool RunScript(uint documentSerialNumber, string script, bool echo) =>
        Command.Run(RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber), script);

    /// <summary>
    /// Runs the delegate on the calling thread, under one lock shared by all callers, instead of on
    /// Rhino's UI thread.
    /// </summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args)
    {
        lock (uiThread) method.DynamicInvoke(args);
    }
}
