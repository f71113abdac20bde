// Stand-in for the Xceed WPF toolkit's PropertyItem: one row (name, value) of a PropertyGrid.
namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    public class PropertyItem
    {
        public string DisplayName { get; set; }

        public object Value { get; set; }
    }
}
