// Stand-in for the Xceed WPF toolkit's PropertyGrid: a two-column list (name, value) of the
// public readable instance properties of SelectedObject, sorted by display name.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    public class PropertyGrid : ContentControl
    {
        public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register(
            nameof(SelectedObject), typeof(object), typeof(PropertyGrid),
            new PropertyMetadata(null, (d, e) => ((PropertyGrid)d).Rebuild()));

        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
            nameof(IsReadOnly), typeof(bool), typeof(PropertyGrid), new PropertyMetadata(false));

        public PropertyGrid()
        {
            var view = new GridView();
            view.Columns.Add(new GridViewColumn { Header = "Name", DisplayMemberBinding = new Binding(nameof(PropertyItem.DisplayName)) });
            view.Columns.Add(new GridViewColumn { Header = "Value", DisplayMemberBinding = new Binding(nameof(PropertyItem.Value)) });
            Content = new ListView { View = view, ItemsSource = Properties };
        }

        public object SelectedObject
        {
            get { return GetValue(SelectedObjectProperty); }
            set { SetValue(SelectedObjectProperty, value); }
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        public ObservableCollection<PropertyItem> Properties { get; } = new ObservableCollection<PropertyItem>();

        private void Rebuild()
        {
            Properties.Clear();
            object selected = SelectedObject;
            if (selected == null)
            {
                return;
            }
            var items = selected.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetGetMethod() != null && p.GetIndexParameters().Length == 0)
                .Select(p => new PropertyItem
                {
                    DisplayName = p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? p.Name,
                    Value = p.GetValue(selected)
                })
                .OrderBy(i => i.DisplayName, System.StringComparer.Ordinal);
            foreach (PropertyItem item in items)
            {
                Properties.Add(item);
            }
        }
    }
}
