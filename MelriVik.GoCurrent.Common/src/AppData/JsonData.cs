using System.IO;
using Newtonsoft.Json;

namespace MelriVik.GoCurrent.Common.AppData
{
    /// <summary>
    /// An object kept in a JSON file. Data is read on first use and again after ClearCache; a
    /// missing file gives a new object when createIfMissing is set and null otherwise, and a file
    /// that cannot be read as JSON gives null.
    /// </summary>
    public class JsonData<T> where T : class, new()
    {
        private readonly bool _createIfMissing;
        private T _data;
        private bool _loaded;

        public JsonData(string filePath, bool createIfMissing)
        {
            FilePath = filePath;
            _createIfMissing = createIfMissing;
        }

        public JsonData(string filePath, T data)
        {
            FilePath = filePath;
            _data = data;
            _loaded = true;
        }

        public string FilePath { get; }

        public T Data
        {
            get
            {
                if (!_loaded)
                {
                    _data = DeserializeFromFile(FilePath, _createIfMissing, true);
                    _loaded = true;
                }

                return _data;
            }
            set
            {
                _data = value;
                _loaded = true;
            }
        }

        public void Save()
        {
            SerializeToFile(Data, FilePath, true);
        }

        /// <summary>
        /// Forgets the loaded object, so the next read of Data reads the file again.
        /// </summary>
        public void ClearCache()
        {
            _loaded = false;
            _data = null;
        }

        /// <summary>
        /// Reads the file. A missing file gives a new object when createIfMissing is set and
        /// throws FileNotFoundException otherwise; invalid JSON gives null when ignoreErrors is set
        /// and throws otherwise.
        /// </summary>
        public static T DeserializeFromFile(string filePath, bool createIfMissing = false, bool ignoreErrors = false)
        {
            if (createIfMissing && !File.Exists(filePath))
            {
                return new T();
            }

            if (ignoreErrors && !File.Exists(filePath))
            {
                return null;
            }

            try
            {
                return DeserializeFromString(File.ReadAllText(filePath));
            }
            catch (JsonException) when (ignoreErrors)
            {
                return null;
            }
        }

        public static T DeserializeFromString(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string SerializeToString(T data)
        {
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Writes the object, creating the folder first; indented output when asked for.
        /// </summary>
        public static void SerializeToFile(T data, string filePath, bool indented = false)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            Directory.CreateDirectory(directory);
            File.WriteAllText(filePath, JsonConvert.SerializeObject(data, indented ? Formatting.Indented : Formatting.None));
        }
    }
}
