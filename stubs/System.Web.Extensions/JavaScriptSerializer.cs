// Stand-in for .NET Framework's JavaScriptSerializer (System.Web.Extensions), which .NET 10 lacks:
// its one member that the bridges call, handing on to .NET's own System.Text.Json.
using System.Text.Json;

namespace System.Web.Script.Serialization
{
  public class JavaScriptSerializer
  {
    /// <summary>
    /// Unlike the real class, no MaxJsonLength limit applies.
    /// </summary>
    public string Serialize(object obj) => JsonSerializer.Serialize(obj);
  }
}
