/*
 * Converts objects to and from JSON text with a new JavaScriptSerializer per call, so the methods
 * share no state.
 */
using System.Web.Script.Serialization;

namespace Simple
{
    /// <summary>
    /// JSON 序列化
    /// </summary>
    public static class ExSerialization
    {
        public static string ToJson(object obj)
        {
            return new JavaScriptSerializer().Serialize(obj);
        }

        public static T ToObjectFromJson<T>(string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }
    }
}
