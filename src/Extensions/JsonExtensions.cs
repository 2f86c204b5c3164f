/*
 * Adds ToJson and FromJson extension methods that turn any object into JSON text and back. Each
 * call builds a new JavaScriptSerializer with its default settings, so no serializer state is
 * shared between calls.
 */
using System.Web.Script.Serialization;

namespace JalviNo.eShop.BaseLib.Extensions
{
    /// <summary>
    /// 基于JavaScriptSerializer的JSON扩展方法
    /// </summary>
    public static class JsonExtensions
    {
        /// <summary>
        /// 对象序列化为JSON
        /// </summary>
        public static string ToJson(this object obj)
        {
            return new JavaScriptSerializer().Serialize(obj);
        }

        /// <summary>
        /// JSON反序列化为对象
        /// </summary>
        public static T FromJson<T>(this string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }
    }
}
