/*
 * Plain data objects for element records written as JSON with Newtonsoft.Json. The room subclass
 * adds a boundary array, and properties starts as an empty dictionary, so entries can be added
 * without a null check.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

public class JsonComponents
{
    public string uuid { get; set; }
    public string name { get; set; }
    public string familyName { get; set; }
    public string typeName { get; set; }
    public int typeId { get; set; }
    public string hostId { get; set; }
    public string revitId { get; set; }
    /// <summary>
    /// Newtonsoft.Json skips typec, so it never appears in the serialized JSON.
    /// </summary>
    [JsonIgnore]
    public string typec { get; set; }
    public string type { get; set; }
    public string rotation { get; set; }
    public string buildNumber { get; set; }
    public string category { get; set; }
    public string level { set; get; }
    public Dictionary<string, string> properties { get; set; } = new Dictionary<string, string>();
}
public class RoomJsonComponents : JsonComponents
{ 
    //边界
    public double[] Boundary { get; set; }
}
