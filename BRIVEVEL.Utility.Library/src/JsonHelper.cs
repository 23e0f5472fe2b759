/*
 * Wraps JavaScriptSerializer to turn JSON text into objects and objects into JSON, returning a
 * fallback value instead of throwing. Each call creates its own serializer, so the calls share no
 * state.
 */
using System;
using System.Web.Script.Serialization;


namespace BRIVEVEL.Utility.Library
{
    public class JsonHelper
    {
        /// <summary>
        /// JSON反序列化为指定类型的对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="jsonString"></param>
        /// <returns></returns>
        public static T JsonToObject<T>(string jsonString)
        {
            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
            try
            {
                return jsonSerializer.Deserialize<T>(jsonString);
            }
            catch (Exception)
            {
                // On any failure the result is default(T): null for reference types, zero or false
                // for value types. Callers cannot tell this apart from JSON that really decodes to
                // that value.
                return default(T);
            }
        }

        public static object JsonToObject(Type type, string jsonString)
        {
            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
            try
            {
                return jsonSerializer.Deserialize(jsonString, type);
            }
            catch (Exception)
            { return null; }
        }
        /// <summary>
        /// 对象序列化为json
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ObjectToJson(object obj)
        {
            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
            try
            {
                // A serialization error comes back as an empty string, not as an exception.
                return jsonSerializer.Serialize(obj);
            }
            catch (Exception)
            { return ""; }
        }
    }
}
