// Stand-in for DetourCore's Configuration, written for this project from its callers
// (WorkspacePainter, LiteAPI, DetourLib): the settings in force, read from the JSON settings file
// by DetourLib.Init. Components, positioning and odometry entries name their class in a "type"
// field (e.g. "Lidar2D"); the other fields of an entry are the public fields of that class.
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using DetourCore.CartDefinition.LayoutDefinition;
using DetourCore.LocatorTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DetourCore
{
    public class Configuration
    {
        public static Configuration conf = new Configuration();

        /// <summary>Loopback port of the HTTP API (PicoHttpServer).</summary>
        public int httpPort = 4321;
        public CartLayout layout = new CartLayout();
        public List<Locator.PosSettings> positioning = new List<Locator.PosSettings>();
        public List<Odometry.OdometrySettings> odometries = new List<Odometry.OdometrySettings>();

        internal static Configuration FromJson(string json) =>
            JsonConvert.DeserializeObject<Configuration>(json, new JsonSerializerSettings
            {
                Converters = { new TypeFieldConverter<Component>(), new TypeFieldConverter<Locator.PosSettings>(), new TypeFieldConverter<Odometry.OdometrySettings>() },
                ObjectCreationHandling = ObjectCreationHandling.Replace,
            });

        /// <summary>Reads an object of a subclass of TBase named by its "type" field.</summary>
        private class TypeFieldConverter<TBase> : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(TBase);
            public override bool CanWrite => false;
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                var jo = JObject.Load(reader);
                var typeName = (string)jo["type"] ?? throw new JsonSerializationException($"{typeof(TBase).Name} entry without a \"type\" field: {jo}");
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
                    .FirstOrDefault(t => !t.IsAbstract && typeof(TBase).IsAssignableFrom(t) && (t.Name == typeName || t.FullName == typeName))
                    ?? throw new JsonSerializationException($"unknown {typeof(TBase).Name} type \"{typeName}\"");
                jo.Remove("type");
                return jo.ToObject(type, serializer);
            }
        }
    }
}
