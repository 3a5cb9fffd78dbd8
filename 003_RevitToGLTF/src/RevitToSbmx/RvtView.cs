namespace RevitToSbmx
{
    /// <summary>
    /// One view of one model in the batch list (lv_selectView binds ModelName and ViewName).
    /// </summary>
    public class RvtView
    {
        public RvtView(string modelName, string viewName)
        {
            ModelName = modelName;
            ViewName = viewName;
        }

        public string ModelName { get; set; }
        public string ViewName { get; set; }
    }
}

// App.cs imports these; they hold nothing of their own.
namespace RevitToSbmx.LevelBox { }
namespace RevitToSbmx.Model { }
namespace RevitToSbmx.RevitData { }
