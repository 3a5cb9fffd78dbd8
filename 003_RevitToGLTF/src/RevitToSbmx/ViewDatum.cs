using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace RevitToSbmx
{
    /// <summary>
    /// Row model for one view in RevitViewSelectedViewPlugin, the twin of LevelDatum.
    /// </summary>
    public class ViewDatum : INotifyPropertyChanged
    {
        private bool _isCheck = false;
        private View rvtView;
        private List<Element> elements;
        private int elementCount;

        /// <summary>
        /// Every setter raises PropertyChanged even when the value is unchanged.
        /// </summary>
        public bool IsChecked { get => _isCheck; set { _isCheck = value; OnPropertyChanged("IsChecked"); } }
        public View RvtView { get => rvtView; set { rvtView = value; OnPropertyChanged("RvtView"); } }
        /// <summary>
        /// Elements and ElementCount are set separately; nothing here keeps ElementCount equal to
        /// Elements.Count.
        /// </summary>
        public List<Element> Elements { get => elements; set { elements = value; OnPropertyChanged("Elements"); } }
        public int ElementCount { get => elementCount; set { elementCount = value; OnPropertyChanged("ElementCount"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
