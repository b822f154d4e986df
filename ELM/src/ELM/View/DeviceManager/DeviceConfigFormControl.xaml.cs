using System.Windows.Controls;
using ELM.Model.Devices.DeviceManager;
using ELM.ViewModel.DeviceManager;

namespace ELM.View.DeviceManager
{
    /// <summary>
    /// Port configuration grid whose columns are rebuilt from the bound
    /// <see cref="DeviceConfigFormViewModel"/>'s port fields whenever the DataContext changes.
    /// </summary>
    public partial class DeviceConfigFormControl : UserControl
    {
        public DeviceConfigFormControl()
        {
            InitializeComponent();
            DataContextChanged += (_, _) => BuildColumns(DataContext as DeviceConfigFormViewModel);
        }

        /// <summary>
        /// Header-only DataGrid: a read-only port column, then one column per port field.
        /// Text fields (and enum fields without wire options) are plain cells; enum fields
        /// with wire options are a ComboBox over those options.
        /// </summary>
        private void BuildColumns(DeviceConfigFormViewModel? vm)
        {
            // Clearing first means a DataContext change to null or to another form never leaves
            // columns from the previous field set behind.
            portsGrid.Columns.Clear();
            if (vm is null) return;

            portsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Port",
                Binding = new System.Windows.Data.Binding("PortNumber"),
                IsReadOnly = true,
                Width = 44,
            });
            foreach (var field in vm.PortFields)
            {
                // An enum field with no wire options falls back to a free-text cell, so there is
                // always something the user can edit.
                DataGridColumn column = field.Kind == ConfigFieldType.Enum && field.WireOptions.Count > 0
                    ? EnumColumn(field)
                    : new DataGridTextColumn
                    {
                        Header = field.DisplayHeader,
                        Binding = Indexer(field.Id),
                        Width = field.IsIp ? 130 : 72,
                    };
                portsGrid.Columns.Add(column);
            }
        }

        private static DataGridTemplateColumn EnumColumn(ConfigField field)
        {
            var factory = new System.Windows.FrameworkElementFactory(typeof(ComboBox));
            // The same options list is shared by every ComboBox the template creates for this
            // column, one per row.
            factory.SetValue(ItemsControl.ItemsSourceProperty, field.WireOptions);
            // The ComboBox writes the option's Value into the field text and shows its Display, so
            // the stored text is the wire value, not the caption.
            factory.SetValue(System.Windows.Controls.Primitives.Selector.SelectedValuePathProperty, "Value");
            factory.SetValue(ItemsControl.DisplayMemberPathProperty, "Display");
            factory.SetValue(Control.BorderThicknessProperty, new System.Windows.Thickness(0));
            factory.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            factory.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, Indexer(field.Id));
            return new DataGridTemplateColumn
            {
                Header = field.DisplayHeader,
                Width = 104,
                CellTemplate = new System.Windows.DataTemplate { VisualTree = factory },
            };
        }

        /// <summary>
        /// Binds through the row's own string indexer by field id, e.g. id "mode" gives
        /// "[mode]". TwoWay with PropertyChanged pushes every keystroke or selection
        /// straight to the source instead of waiting for the cell to commit.
        /// </summary>
        private static System.Windows.Data.Binding Indexer(string id) => new("[" + id + "]")
        {
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
        };
    }
}
