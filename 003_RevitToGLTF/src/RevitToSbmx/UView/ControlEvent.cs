/*
 * Defines the handler signature that receives the checked multi-combo-box items.
 */
using Microsoft.Win32;
namespace RevitToSbmx.UView
{
    public delegate void ListBoxSelectionChangedHandler(System.Collections.ObjectModel.ObservableCollection<MultiComboBoxItem> CheckedItems);
  
}
