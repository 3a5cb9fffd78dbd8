using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace RvtToObj.RevitUtil
{
    public interface ITreeNodeModel : INotifyPropertyChanged
    {
        string DisplayText { get; }
        /// <summary>Three-state: null when only some of the children are checked.</summary>
        bool? IsChecked { get; set; }
        ObservableCollection<ITreeNodeModel> Children { get; }
        ECosTreeNodeType DataType { get; }
        ITreeNodeModel Parent { get; }
        int ElementId { get; }
    }

    /// <summary>
    /// A node of the element tree. Checking or unchecking a node does the same to everything below
    /// it; its parents then become checked, unchecked or partly checked (null) to match.
    /// </summary>
    public class TreeNodeModel : ITreeNodeModel
    {
        private bool? _isChecked = false;

        public TreeNodeModel(string displayText, ECosTreeNodeType dataType, TreeNodeModel parent = null, int elementId = -1)
        {
            DisplayText = displayText;
            DataType = dataType;
            Parent = parent;
            ElementId = elementId;
            // The node adds itself to its parent's children, so the parent must be built first and
            // no separate Add is needed.
            parent?.Children.Add(this);
        }

        public string DisplayText { get; }
        public ECosTreeNodeType DataType { get; }
        public ITreeNodeModel Parent { get; }
        public int ElementId { get; }
        public ObservableCollection<ITreeNodeModel> Children { get; } = new ObservableCollection<ITreeNodeModel>();

        public bool? IsChecked
        {
            get { return _isChecked; }
            set { SetIsChecked(value, true, true); }
        }

        private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // This also ends the climb upward: a parent that recomputes to the state it already
            // has neither notifies nor goes further.
            if (value == _isChecked) return;
            _isChecked = value;
            // A null (partly checked) value is never pushed down; it only travels up the parent
            // chain.
            if (updateChildren && value.HasValue)
                foreach (TreeNodeModel child in Children) child.SetIsChecked(value, true, false);
            if (updateParent && Parent is TreeNodeModel parent)
            {
                // Example: children true, true, false give null; all true gives true; all false
                // gives false.
                bool? state = parent.Children.All(c => c.IsChecked == true) ? true
                    : parent.Children.All(c => c.IsChecked == false) ? false : (bool?)null;
                parent.SetIsChecked(state, false, true);
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
