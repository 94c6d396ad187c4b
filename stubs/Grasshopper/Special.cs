// Stand-in for Grasshopper of Rhino 8 (no registry serves it): the number slider, panel and
// boolean toggle, params that keep the value the editor sets.
using Grasshopper.GUI.Base;

namespace Grasshopper.Kernel.Special;

public class GH_NumberSlider() : GH_Param("Number Slider", "Slider")
{
    public GH_SliderBase Slider { get; } = new();

    public void SetSliderValue(decimal value) => Slider.Value = Math.Max(Slider.Minimum, Math.Min(Slider.Maximum, value));
}

public class GH_Panel() : GH_Param("Panel", "Panel")
{
    public string UserText { get; set; } = "";
}

public class GH_BooleanToggle() : GH_Param("Boolean Toggle", "Toggle")
{
    public bool Value { get; set; }
}
