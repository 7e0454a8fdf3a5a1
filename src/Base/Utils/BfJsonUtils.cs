/*
 * Thin wrappers over Newtonsoft.Json's JsonConvert that use its default settings to serialize and
 * deserialize objects.
 */
using Newtonsoft.Json;

namespace Evvonex.Base.Utils
{
    public static class BfJsonUtils
    {
        public static string Serializer(object obj)
        {
            return (JsonConvert.SerializeObject(obj));
        }

        public static T Deserialize<T>(string json)
        {
            return (JsonConvert.DeserializeObject<T>(json));
        }
    }
}
