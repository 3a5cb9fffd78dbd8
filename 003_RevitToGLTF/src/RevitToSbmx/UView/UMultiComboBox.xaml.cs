using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RevitToSbmx.UView
{
    /// <summary>
    /// A combo box of check-box items. The box shows the checked items' texts; checking or
    /// unchecking an item raises ListBoxSelectionChanged with the checked items.
    /// </summary>
    public partial class UMultiComboBox : UserControl
    {
        private List<MultiComboBoxItem> _items = new List<MultiComboBoxItem>();

        public UMultiComboBox()
        {
            InitializeComponent();
        }

        public event ListBoxSelectionChangedHandler ListBoxSelectionChanged;

        /// <summary>Only the checked items, in list order.</summary>
        public ObservableCollection<MultiComboBoxItem> CheckedItems { get; } = new ObservableCollection<MultiComboBoxItem>();

        /// <summary>Replaces the items; raises no event.</summary>
        public void SetSource(List<MultiComboBoxItem> items)
        {
            _items = items ?? new List<MultiComboBoxItem>();
            comboBox.ItemsSource = _items;
            UpdateCheckedItems();
        }

        private void Item_Click(object sender, RoutedEventArgs e)
        {
            UpdateCheckedItems();
            ListBoxSelectionChanged?.Invoke(CheckedItems);
        }

        private void UpdateCheckedItems()
        {
            CheckedItems.Clear();
            foreach (var item in _items.Where(i => i.IsChecked)) { CheckedItems.Add(item); }
            comboBox.Text = string.Join(", ", CheckedItems.Select(i => i.Text));
        }
    }
}
