namespace RevitToSbmx.UView
{
    /// <summary>
    /// One check-box item of UMultiComboBox: a view of a model file.
    /// </summary>
    public class MultiComboBoxItem
    {
        /// <summary>The model file the view belongs to.</summary>
        public string File { get; set; }
        public string Text { get; set; }
        /// <summary>The view's element id (an int).</summary>
        public object Value { get; set; }
        public bool IsChecked { get; set; }
    }
}
