using System.Globalization;
using System.Windows.Controls;
using CncController.Models;

namespace CncController.Controls;

public partial class CamPanel
{
    /// <summary>
    /// A picked material fills the spindle speed, feed, plunge and depth-per-pass boxes with its
    /// cutting data for the panel's tool diameter and flute count.
    /// </summary>
    private void Material_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MaterialBox.SelectedItem is not MaterialDefinition m) return;
        double d = Parse(ToolDiameter.Text, 6);
        int flutes = (int)Parse(FluteCount.Text, 2);
        SpindleSpeed.Text = m.CalcMillRpm(d).ToString(CultureInfo.InvariantCulture);
        FeedRate.Text = m.CalcMillFeed(d, flutes).ToString(CultureInfo.InvariantCulture);
        PlungeRate.Text = m.CalcMillPlunge(d, flutes).ToString(CultureInfo.InvariantCulture);
        DepthPerPass.Text = m.CalcMillDoc(d).ToString(CultureInfo.InvariantCulture);
    }
}
