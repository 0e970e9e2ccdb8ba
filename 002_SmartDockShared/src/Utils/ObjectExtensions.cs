using System.Text.Json;

namespace SmartDockShared.Utils;

internal static class ObjectExtensions
{
    /// <summary>
    /// Null yields the literal "NULL". Other values give indented System.Text.Json output.
    /// </summary>
    public static string ToJsonString<T>(this T @object) 
    {
        string jsonString = "NULL";

        if (@object is not null)
            jsonString = JsonSerializer.Serialize(@object, new JsonSerializerOptions { WriteIndented = true });

        return jsonString;
    }
}
