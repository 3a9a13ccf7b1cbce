// Stand-in for Mono.Android's Android.Views and Android.Widget: views built from the layout XML of src/Resources,
// ids and @string/ texts resolved through Resource (made from aapt's R.txt); toasts are printed.
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Widget;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80 }

    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }
        /// <summary>
        /// The flags are only recorded, so KeepScreenOn has no effect here, while on Android it
        /// keeps the display on while the window is shown.
        /// </summary>
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
    }

    public class View : Java.Lang.Object
    {
        public interface IOnClickListener { void OnClick(View v); }
        public interface IOnLongClickListener { bool OnLongClick(View v); }

        private IOnClickListener? _onClick;
        private Color? _background;

        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;

        public void SetOnClickListener(IOnClickListener? l) => _onClick = l;
        public void SetBackgroundColor(Color color) => _background = color;
        public T? FindViewById<T>(int id) where T : View => Find(id) as T;

        // A touch: a disabled view takes none.
        internal void Tap()
        {
            if (Enabled) _onClick?.OnClick(this);
        }

        internal View? Find(int id, bool shownOnly = false) =>
            shownOnly && Visibility != ViewStates.Visible ? null : id != 0 && Id == id ? this : FindInside(id, shownOnly);

        internal virtual View? FindInside(int id, bool shownOnly) => null;

        internal virtual string Describe(string text = "") =>
            $"{GetType().Name} {Res.Name(Id)}{text}{(_background is { } b ? $" bg={b}" : "")}{(Enabled ? "" : " disabled")}";
    }

    public class ViewGroup : View
    {
        internal List<View> Children { get; } = new();
        internal override View? FindInside(int id, bool shownOnly) =>
            Children.Select(c => c.Find(id, shownOnly)).FirstOrDefault(v => v != null);
    }

    public class LayoutInflater
    {
        public View? Inflate(int resource, ViewGroup? root, bool attachToRoot)
        {
            var view = Build(XElement.Load(Res.File("layout", Res.Name(resource))));
            if (attachToRoot) root?.Children.Add(view);
            return view;
        }

        private static View Build(XElement element)
        {
            var name = element.Name.LocalName;
            var view = (View)Activator.CreateInstance(Type.GetType("Android.Widget." + name) ?? Type.GetType("Android.Views." + name)!)!;
            string? Attr(string attribute) => (string?)element.Attribute(Res.Android + attribute);
            // Only android:id, visibility, text and hint are read from the layout. Sizes,
            // orientation, colours and every other attribute are dropped, where Android's inflater
            // applies them.
            view.Id = Attr("id") is { } id ? Res.Id(id[(id.IndexOf('/') + 1)..]) : 0;
            view.Visibility = Attr("visibility") switch { "gone" => ViewStates.Gone, "invisible" => ViewStates.Invisible, _ => ViewStates.Visible };
            if (view is TextView text) (text.Text, text.Hint) = (Res.Text(Attr("text")), Res.Text(Attr("hint")));
            if (view is ViewGroup group) group.Children.AddRange(element.Elements().Select(Build));
            return view;
        }
    }

    // The resource table: Resource's fields by name and value, and the files of src/Resources beside the program.
    internal static class Res
    {
        internal static readonly XNamespace Android = "http://schemas.android.com/apk/res/android";
        private static readonly FieldInfo[] Fields = typeof(RoomBadge.Resource).GetNestedTypes().SelectMany(t => t.GetFields()).ToArray();
        private static readonly Lazy<Dictionary<string, string>> Strings = new(() => XElement.Load(File("values", "strings"))
            .Elements("string").ToDictionary(s => (string)s.Attribute("name")!, s => s.Value));

        internal static int Id(string name) => (int?)Fields.FirstOrDefault(f => f.DeclaringType!.Name == "Id" && f.Name == name)?.GetValue(null) ?? 0;
        internal static string Name(int id) => Fields.FirstOrDefault(f => (int)f.GetValue(null)! == id)?.Name ?? "";
        internal static string File(string folder, string name) => Path.Combine(AppContext.BaseDirectory, "Resources", folder, name + ".xml");
        internal static string String(int id) => Strings.Value[Name(id)];
        internal static string? Text(string? value) => value?.StartsWith("@string/") == true ? Strings.Value[value[8..]] : value;
    }
}

namespace Android.Widget
{
    using Android.Views;

    public enum ToastLength { Short, Long }

    public class Toast
    {
        private readonly string? _text;
        private Toast(string? text) => _text = text;

        public static Toast? MakeText(Context? context, string? text, ToastLength duration) => new(text);
        public void Show() => Console.WriteLine($"toast {_text}");
    }

    public class TextView : View
    {
        private Color? _textColor;
        public string? Text { get; set; }
        public string? Hint { get; set; }

        public void SetTextColor(Color color) => _textColor = color;

        internal override string Describe(string text = "") =>
            base.Describe($" \"{Text}\"{(Hint != null ? $" hint=\"{Hint}\"" : "")}{(_textColor is { } c ? $" color={c}" : "")}");
    }

    public class Button : TextView { }

    public class EditText : TextView { }

    public class LinearLayout : ViewGroup { }

    public class ListView : ViewGroup
    {
        private BaseAdapter? _adapter;

        // Asks the adapter for each item's view, as the list lays itself out.
        public BaseAdapter? Adapter
        {
            get => _adapter;
            set
            {
                _adapter = value;
                Children.Clear();
                // Every item's view is built at once when Adapter is set, always with a null
                // convertView, and never again. Android builds only the visible rows, reuses old
                // views and refreshes on data changes; here new data shows only when Adapter is
                // set anew.
                for (var i = 0; i < (value?.Count ?? 0); i++) Children.Add(value!.GetView(i, null!, this)!);
            }
        }
    }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View? GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }
}
