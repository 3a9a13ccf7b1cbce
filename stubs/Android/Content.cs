// Stand-in for Mono.Android's Android.Content, Android.Content.PM, Android.OS, Android.Provider, Android.Graphics and
// Java.Lang: only the members that src/ calls. Preferences are one JSON file per name under ROOMBADGE_DATA_DIR;
// broadcasts are printed; Build.Manufacturer and Build.Model come from ROOMBADGE_MANUFACTURER and ROOMBADGE_MODEL.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Android.App;
using Android.Views;

namespace Android.Content
{
    public enum FileCreationMode { Private }

    [Flags]
    public enum ActivityFlags { ClearTask = 0x8000, NewTask = 0x10000000 }

    public class ContentResolver { }

    public class Intent
    {
        public Intent(string action) => Action = action;
        /// <summary>
        /// The context is ignored here, while Android uses its package to name the activity's
        /// component.
        /// </summary>
        public Intent(Context? packageContext, Type type) => ActivityType = type;

        public string? Action { get; }
        public Type? ActivityType { get; }
        public ActivityFlags Flags { get; private set; }
        public Dictionary<string, int> Extras { get; } = new();

        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent PutExtra(string name, int value) { Extras[name] = value; return this; }
    }

    public class Context
    {
        public ContentResolver? ContentResolver { get; } = new();

        /// <summary>
        /// The mode is ignored, and every read opens the JSON file again, whereas Android keeps one
        /// in-memory copy per name and reads from that.
        /// </summary>
        public ISharedPreferences? GetSharedPreferences(string name, FileCreationMode mode) =>
            new FilePreferences(Path.Combine(Environment.GetEnvironmentVariable("ROOMBADGE_DATA_DIR") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoomBadge"), name + ".json"));

        public void StartActivity(Intent intent) => Activity.Start(intent);

        public void SendBroadcast(Intent intent) =>
            Console.WriteLine($"broadcast {intent.Action} {string.Join(" ", intent.Extras.Select(e => $"{e.Key}={e.Value}"))}");

        public string GetString(int resId) => Res.String(resId);

        // Java's format rules as getString applies them: %s, %d, positional %1$s, and %%.
        public string GetString(int resId, params Java.Lang.Object[] formatArgs)
        {
            var next = 0;
            return Regex.Replace(GetString(resId), @"%(?:(\d+)\$)?([sd%])", m => m.Value == "%%" ? "%" :
                formatArgs[m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : next++].ToString());
        }
    }

    public interface ISharedPreferences
    {
        string? GetString(string key, string? defValue);
        bool GetBoolean(string key, bool defValue);
        long GetLong(string key, long defValue);
        ISharedPreferencesEditor? Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string? value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutLong(string key, long value);
        void Apply();
    }

    internal class FilePreferences(string path) : ISharedPreferences, ISharedPreferencesEditor
    {
        private static readonly object Gate = new();
        private readonly Dictionary<string, JsonElement> _changes = new();

        private Dictionary<string, JsonElement> Read() => File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))! : new();

        private T Get<T>(string key, T defValue)
        {
            lock (Gate) return Read().TryGetValue(key, out var value) ? value.Deserialize<T>()! : defValue;
        }

        public string? GetString(string key, string? defValue) => Get(key, defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public ISharedPreferencesEditor? Edit() => new FilePreferences(path);

        private ISharedPreferencesEditor Put(string key, object? value)
        {
            _changes[key] = JsonSerializer.SerializeToElement(value);
            return this;
        }

        public ISharedPreferencesEditor PutString(string key, string? value) => Put(key, value);
        public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
        public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);

        public void Apply()
        {
            lock (Gate)
            {
                var all = Read();
                // Keys are merged into the file's current contents and written to disk before
                // Apply returns, where Android updates memory at once and writes in the
                // background.
                foreach (var change in _changes) all[change.Key] = change.Value;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(all));
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Landscape }
}

namespace Android.OS
{
    public class Bundle { }

    public static class Build
    {
        public static string? Manufacturer => Environment.GetEnvironmentVariable("ROOMBADGE_MANUFACTURER") ?? "Generic";
        public static string? Model => Environment.GetEnvironmentVariable("ROOMBADGE_MODEL") ?? "Tablet";
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string? GetString(Android.Content.ContentResolver? resolver, string name) =>
                name == AndroidId ? Environment.MachineName.ToLowerInvariant() : null;
        }
    }
}

namespace Android.Graphics
{
    public readonly struct Color
    {
        private readonly uint _argb;
        private Color(uint argb) => _argb = argb;

        public static Color ParseColor(string colorString) =>
            new(Convert.ToUInt32(colorString.TrimStart('#'), 16) | (colorString.Length == 7 ? 0xFF000000 : 0));

        public override string ToString() => $"#{_argb & 0xFFFFFF:X6}";
    }
}

namespace Java.Lang
{
    public class Object
    {
        private readonly object? _value;
        public Object() { }
        private Object(object value) => _value = value;

        public static implicit operator Object(int value) => new(value);
        public static implicit operator Object(string value) => new(value);

        public override string ToString() => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "null";
    }

    public class Runtime
    {
        public static Runtime? GetRuntime() => new();

        // As Java does: the command is split at spaces and started as a process.
        public Process? Exec(string command)
        {
            var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return new Process(System.Diagnostics.Process.Start(words[0], words[1..]));
        }
    }

    public class Process(System.Diagnostics.Process process)
    {
        public int WaitFor()
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
