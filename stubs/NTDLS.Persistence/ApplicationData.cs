// Stand-in for the maker's NTDLS.Persistence library (not served by any registry): keeps one object per
// type as an indented JSON file, readable and editable by hand, in <special folder>/<appName>/. The file is
// named after the type with its generic arguments, so that List<A> and List<B> under one name stay apart.
using Newtonsoft.Json;

namespace NTDLS.Persistence
{
    internal static class JsonFileStore
    {
        public static string PathOf<T>(Environment.SpecialFolder folder, string appName)
            => Path.Combine(Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create), appName, NameOf(typeof(T)) + ".json");

        private static string NameOf(Type type)
        {
            if (!type.IsGenericType)
            {
                return type.Name;
            }
            string name = type.Name.Substring(0, type.Name.IndexOf('`'));
            return name + "-" + string.Join("-", type.GetGenericArguments().Select(NameOf));
        }

        public static T Load<T>(string path, T defaultValue)
        {
            if (!File.Exists(path))
            {
                return defaultValue;
            }
            var value = JsonConvert.DeserializeObject<T>(File.ReadAllText(path), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            return value == null ? defaultValue : value;
        }

        public static void Save<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonConvert.SerializeObject(value, Formatting.Indented));
            if (File.Exists(path))
            {
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
    }

    /// <summary>Files shared by all users of the machine (on Linux, /usr/share/appName).</summary>
    public static class CommonApplicationData
    {
        public static T LoadFromDisk<T>(string appName, T defaultValue)
            => JsonFileStore.Load(JsonFileStore.PathOf<T>(Environment.SpecialFolder.CommonApplicationData, appName), defaultValue);

        public static void SaveToDisk<T>(string appName, T value)
            => JsonFileStore.Save(JsonFileStore.PathOf<T>(Environment.SpecialFolder.CommonApplicationData, appName), value);
    }

    /// <summary>Files of the current user (on Linux, ~/.local/share/appName).</summary>
    public static class LocalUserApplicationData
    {
        public static T LoadFromDisk<T>(string appName, T defaultValue)
            => JsonFileStore.Load(JsonFileStore.PathOf<T>(Environment.SpecialFolder.LocalApplicationData, appName), defaultValue);

        public static void SaveToDisk<T>(string appName, T value)
            => JsonFileStore.Save(JsonFileStore.PathOf<T>(Environment.SpecialFolder.LocalApplicationData, appName), value);
    }
}
