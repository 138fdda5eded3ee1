// Stand-in for the Google.Cloud.Firestore client library, which is not served here.
// Only the members that calbeTia calls. A document is the JSON file
// $FIRESTORE_DATA/{collection}/{document}.json (default: the folder "Firestore" in the working folder).
// Maps read as Dictionary<string, object>, lists as List<object>, whole numbers as long, others as double.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.Firestore
{
    public class FirestoreDb
    {
        internal string Folder { get; private set; }

        public static FirestoreDb Create(string projectId)
        {
            return new FirestoreDb { Folder = Environment.GetEnvironmentVariable("FIRESTORE_DATA") ?? "Firestore" };
        }

        public CollectionReference Collection(string path) => new CollectionReference(Path.Combine(Folder, path));
    }

    public class CollectionReference
    {
        private readonly string _folder;
        internal CollectionReference(string folder) { _folder = folder; }

        public DocumentReference Document(string path) => new DocumentReference(Path.Combine(_folder, path + ".json"));
    }

    public class SetOptions
    {
        public static SetOptions MergeAll { get; } = new SetOptions();
    }

    public class DocumentReference
    {
        private static readonly object _lock = new();
        private readonly string _file;
        internal DocumentReference(string file) { _file = file; }

        public Task<DocumentSnapshot> GetSnapshotAsync()
        {
            lock (_lock)
                return Task.FromResult(new DocumentSnapshot(Read()));
        }

        public Task SetAsync(object documentData, SetOptions options)
        {
            lock (_lock)
            {
                var doc = Read() ?? new Dictionary<string, object>();
                Merge(doc, (Dictionary<string, object>)FromToken(JToken.FromObject(documentData)));
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                File.WriteAllText(_file, JsonConvert.SerializeObject(doc, Formatting.Indented));
            }
            return Task.CompletedTask;
        }

        private Dictionary<string, object> Read()
        {
            if (!File.Exists(_file)) return null;
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            return (Dictionary<string, object>)FromToken(JsonConvert.DeserializeObject<JToken>(File.ReadAllText(_file), settings));
        }

        private static void Merge(Dictionary<string, object> target, Dictionary<string, object> data)
        {
            foreach (var kv in data)
            {
                if (kv.Value is Dictionary<string, object> map && target.GetValueOrDefault(kv.Key) is Dictionary<string, object> old)
                    Merge(old, map);
                else
                    target[kv.Key] = kv.Value;
            }
        }

        private static object FromToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return ((JObject)token).Properties().ToDictionary(p => p.Name, p => FromToken(p.Value));
                case JTokenType.Array:
                    return token.Select(FromToken).ToList();
                case JTokenType.Integer:
                    return token.Value<long>();
                case JTokenType.Float:
                    return token.Value<double>();
                default:
                    return ((JValue)token).Value;
            }
        }
    }

    public class DocumentSnapshot
    {
        private readonly Dictionary<string, object> _data;
        internal DocumentSnapshot(Dictionary<string, object> data) { _data = data; }

        public bool Exists => _data != null;

        public bool ContainsField(string path) => _data != null && _data.ContainsKey(path);

        public T GetValue<T>(string path)
        {
            object value = _data[path];
            if (value is T t) return t;
            return (T)Convert.ChangeType(value, typeof(T));
        }

        public Dictionary<string, object> ToDictionary() => _data;
    }
}
