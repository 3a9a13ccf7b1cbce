// Stand-in for Mono.Android's Android.App and for the device around the app: activities on one stack, one lock as
// the UI thread, and the console start: Main launches the MainLauncher activity and reads the commands
// screen, tap ID [times], type ID TEXT and quit, printing the screen after each.
using System.Reflection;
using System.Text;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Label { get; set; }
        public bool MainLauncher { get; set; }
        public string? Theme { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    public class Activity : Context
    {
        internal static readonly object UiThread = new();
        internal static readonly List<Activity> Stack = new();

        public Window? Window { get; } = new();
        public LayoutInflater? LayoutInflater { get; } = new();
        internal View? Content { get; private set; }

        protected virtual void OnCreate(Bundle? savedInstanceState) { }
        protected virtual void OnDestroy() { }

        public void SetContentView(int layoutResID) => Content = LayoutInflater!.Inflate(layoutResID, null, false);
        public T? FindViewById<T>(int id) where T : View => Content?.FindViewById<T>(id);

        public void RunOnUiThread(Action action)
        {
            // Runs the action at once on the calling thread under one shared lock, where Android
            // posts it to the UI thread's queue when called from another thread.
            lock (UiThread) action();
        }

        // The activity leaves the stack, and the one before it shows again.
        public void Finish()
        {
            // OnDestroy runs here at once, while on Android Finish only asks for it and the
            // activity is destroyed later.
            lock (UiThread) if (Stack.Remove(this)) OnDestroy();
        }

        internal static void Start(Intent intent)
        {
            lock (UiThread)
            {
                if (intent.Flags.HasFlag(ActivityFlags.ClearTask))
                    foreach (var activity in Stack.ToArray()) activity.Finish();
                var started = (Activity)Activator.CreateInstance(intent.ActivityType!)!;
                Stack.Add(started);
                // OnCreate runs inside the StartActivity call and never gets saved state, whereas
                // Android creates the activity after the caller returns.
                started.OnCreate(null);
            }
        }
    }

    public static class Host
    {
        public static void Main()
        {
            Launch();
            for (var line = "screen"; line != null && line != "quit"; line = Console.ReadLine())
                Console.Write(Run(line));
        }

        // A fresh start of the app, as the launcher does it: the task is cleared, MainLauncher starts.
        public static void Launch() => Activity.Start(new Intent(null, typeof(Host).Assembly.GetTypes()
            .Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)).AddFlags(ActivityFlags.ClearTask));

        public static string Run(string command)
        {
            var words = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            lock (Activity.UiThread)
            {
                var view = words.Length > 1 ? Activity.Stack.LastOrDefault()?.Content?.Find(Res.Id(words[1]), true) : null;
                if (words.Length > 1 && view == null) return $"no view {words[1]} on this screen\n";
                switch (words.FirstOrDefault())
                {
                    case "screen": break;
                    case "tap": for (var i = words.Length > 2 ? int.Parse(words[2]) : 1; i > 0; i--) view!.Tap(); break;
                    case "type" when view is TextView field: field.Text = words.Length > 2 ? words[2] : ""; break;
                    default: return "commands: screen, tap ID [times], type ID TEXT, quit\n";
                }
                var top = Activity.Stack.LastOrDefault();
                var screen = new StringBuilder($"[{top?.GetType().Name}]\n");
                if (top?.Content != null) Print(top.Content, screen, 1);
                return screen.ToString();
            }
        }

        private static void Print(View view, StringBuilder screen, int depth)
        {
            if (view.Visibility != ViewStates.Visible) return;
            screen.Append(' ', depth * 2).AppendLine(view.Describe());
            if (view is ViewGroup group) foreach (var child in group.Children) Print(child, screen, depth + 1);
        }
    }
}
