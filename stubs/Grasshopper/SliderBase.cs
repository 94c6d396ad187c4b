// Stand-in for Grasshopper of Rhino 8 (no registry serves it): a slider's range, value and kind.
namespace Grasshopper.GUI.Base;

public enum GH_SliderAccuracy { Float, Integer, Even, Odd }

public class GH_SliderBase
{
    public decimal Minimum { get; set; }
    public decimal Maximum { get; set; }
    public decimal Value { get; set; }
    public GH_SliderAccuracy Type { get; set; }
}
