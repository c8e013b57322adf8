// Stand-in for System.Management (WMI) on Linux under Mono, with only what HardwareIdentity calls.
// It answers "SELECT <property> FROM <class>" from wmi-device.txt in the program's folder; a class or
// property that the file lacks yields no object.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management {
  public class EnumerationOptions { public TimeSpan Timeout { get; set; } }

  public class ManagementObjectSearcher : IDisposable {
    private readonly string query;
    /// <summary>
    /// The scope is ignored here; System.Management queries the namespace it names.
    /// </summary>
    public ManagementObjectSearcher(string scope, string queryString) { query=queryString; }
    public EnumerationOptions Options { get; } = new EnumerationOptions();

    /// <summary>
    /// This stub never applies Options.Timeout, which WMI honours.
    /// </summary>
    public ManagementObjectCollection Get() {
      Match select=Regex.Match(query, @"^\s*SELECT\s+(\w+)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
      if(!select.Success) throw new ArgumentException("Invalid query");
      string property=select.Groups[1].Value, key=select.Groups[2].Value+"."+property;
      var items=new List<ManagementObject>();
      string data=Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi-device.txt");
      foreach(string line in File.ReadAllLines(data)) {
        string[] pair=line.Split(new[]{'='}, 2);
        if(pair.Length==2 && !line.StartsWith("#") && string.Equals(pair[0].Trim(), key, StringComparison.OrdinalIgnoreCase))
          items.Add(new ManagementObject(property, pair[1].Trim()));
      }
      return new ManagementObjectCollection(items);
    }
    public void Dispose() {}
  }

  public class ManagementObjectCollection : IEnumerable, IDisposable {
    private readonly List<ManagementObject> items;
    internal ManagementObjectCollection(List<ManagementObject> items) { this.items=items; }
    public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    public void Dispose() {}
  }

  public class ManagementObject : IDisposable {
    private readonly string property, value;
    internal ManagementObject(string property, string value) { this.property=property; this.value=value; }
    public object this[string propertyName] {
      get { if(!string.Equals(propertyName, property, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Not found"); return value; }
    }
    public void Dispose() {}
  }
}
