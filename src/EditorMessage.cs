using System.Text.Json;

namespace LatticeBridge;

/// <summary>
/// One message from the editor: its <c>type</c> and every field some operation reads, camelCase
/// on the wire. A field the message leaves out stays null (or false / 0).
/// </summary>
public class EditorMessage
{
    /// <summary>
    /// Left out, this is null and the router answers "Message has no type."
    /// </summary>
    public string Type { get; set; }
    public string[] Names { get; set; }
    public string Layer { get; set; }
    public string GeometryType { get; set; }
    public bool IncludeHidden { get; set; }
    public bool IncludeLocked { get; set; }
    public int Limit { get; set; }
    public string Command { get; set; }
    public string Filter { get; set; }
    public string[] Ids { get; set; }
    public string Mode { get; set; }
    public double[] Location { get; set; }
    public double[] Target { get; set; }
    public double[] Up { get; set; }
    /// <summary>
    /// Nullable so a lens length that is left out differs from one sent as 0.
    /// </summary>
    public double? LensLength { get; set; }
    public string Projection { get; set; }
    public double[] BoxMin { get; set; }
    public double[] BoxMax { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Left out, this is null, and undo_record_end then replies "recordSerial is required".
    /// </summary>
    public uint? RecordSerial { get; set; }
    public GhSliderSpec[] Sliders { get; set; }
    public GhComponentSpec[] Components { get; set; }
    public GhWireSpec[] Wires { get; set; }
    public GhConnectSpec[] Pairs { get; set; }
    public GhValueSpec[] Values { get; set; }
    /// <summary>
    /// Nullable, so a message that leaves it out differs from one that sends false; with false,
    /// gh_apply_graph replies a null solveComplete.
    /// </summary>
    public bool? Solve { get; set; }
    /// <summary>
    /// gh_clear without confirm set to true replies an error and deletes nothing.
    /// </summary>
    public bool? Confirm { get; set; }
}

public class GhSliderSpec
{
    public string Key { get; set; }
    public string Name { get; set; }
    public string SliderType { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    public double Value { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
}

/// <summary>A component to place; <c>Selector</c> is its name, nickname or component guid.</summary>
public class GhComponentSpec
{
    public string Key { get; set; }
    public string Selector { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
}

/// <summary>A wire by key (or an existing object's guid); <c>Src</c>/<c>Dst</c> pick the param by index, name or nickname.</summary>
public class GhWireSpec
{
    public string SrcKey { get; set; }
    public string Src { get; set; }
    public string DstKey { get; set; }
    public string Dst { get; set; }
}

public class GhConnectSpec
{
    public string SrcId { get; set; }
    public string Src { get; set; }
    public string DstId { get; set; }
    public string Dst { get; set; }
}

public class GhValueSpec
{
    public string Id { get; set; }
    /// <summary>
    /// Kept as raw JSON so each target reads the kind it needs: a number or numeric string for a
    /// slider, text for a panel, a boolean for a toggle.
    /// </summary>
    public JsonElement Value { get; set; }
}
