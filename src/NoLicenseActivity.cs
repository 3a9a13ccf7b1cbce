/*
 * Shows a fullscreen landscape screen with a clock and a button that starts a five-minute
 * countdown. When the countdown ends, the code stores a temporary-access expiry thirty minutes
 * ahead in shared preferences, opens MainActivity and closes this screen. Both timers fire on
 * thread-pool threads, so every view change goes through RunOnUiThread. OnDestroy stops and
 * disposes both timers.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace RoomBadge;

[Activity(Label = "Room Badge",
    Theme = "@android:style/Theme.Black.NoTitleBar.Fullscreen",
    ScreenOrientation = Android.Content.PM.ScreenOrientation.Landscape)]
public class NoLicenseActivity : Activity
{
    private Button? _btnRequestAccess;
    private TextView? _txtCountdown;
    private TextView? _txtTime;
    private System.Timers.Timer? _clockTimer;
    private System.Timers.Timer? _countdownTimer;
    private const int CountdownSeconds = 300; // 5 minuti
    private int _secondsLeft = CountdownSeconds;
    /// <summary>
    /// Makes StartCountdown run only once, so repeated clicks cannot start a second timer.
    /// </summary>
    private bool _countdownStarted;

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        // Keep screen on
        Window?.AddFlags(WindowManagerFlags.KeepScreenOn);

        SetContentView(Resource.Layout.activity_no_license);

        _btnRequestAccess = FindViewById<Button>(Resource.Id.btnRequestAccess);
        _txtCountdown = FindViewById<TextView>(Resource.Id.txtCountdown);
        _txtTime = FindViewById<TextView>(Resource.Id.txtTime);

        // Start clock
        StartClock();

        _btnRequestAccess?.SetOnClickListener(new ButtonClickListener(() => StartCountdown()));
    }

    private void StartClock()
    {
        // The first tick comes one second after start, so until then the time view shows its text
        // from the layout.
        _clockTimer = new System.Timers.Timer(1000);
        _clockTimer.Elapsed += (s, e) =>
        {
            RunOnUiThread(() =>
            {
                if (_txtTime != null)
                {
                    _txtTime.Text = DateTime.Now.ToString("HH:mm");
                }
            });
        };
        _clockTimer.Start();
    }

    private void StartCountdown()
    {
        if (_countdownStarted) return;
        _countdownStarted = true;

        _secondsLeft = CountdownSeconds;
        RunOnUiThread(() =>
        {
            if (_btnRequestAccess != null) _btnRequestAccess.Enabled = false;
            if (_txtCountdown != null)
            {
                _txtCountdown.Visibility = ViewStates.Visible;
                _txtCountdown.Text = FormatCountdown(_secondsLeft);
            }
        });

        _countdownTimer = new System.Timers.Timer(1000);
        // Elapsed runs off the UI thread. The counter is decremented here, and only the text
        // update is posted to the UI thread.
        _countdownTimer.Elapsed += (s, e) =>
        {
            _secondsLeft--;
            RunOnUiThread(() =>
            {
                if (_txtCountdown != null)
                {
                    _txtCountdown.Text = FormatCountdown(_secondsLeft);
                }
            });

            // Starting from 300, the 300th tick brings the counter to 0 and ends the countdown.
            if (_secondsLeft <= 0)
            {
                _countdownTimer?.Stop();

                // Grant temp access in SharedPreferences
                var prefs = GetSharedPreferences("roombadge", FileCreationMode.Private);
                // The expiry is stored in Unix seconds. For example, a click at 10:00:00 UTC ends
                // the countdown at 10:05:00 and stores the instant for 10:35:00.
                prefs?.Edit()?
                    .PutLong("temp_access_until", DateTimeOffset.UtcNow.AddMinutes(30).ToUnixTimeSeconds())
                    .Apply();

                // Go back to main activity
                RunOnUiThread(() =>
                {
                    StartActivity(new Intent(this, typeof(MainActivity)));
                    Finish();
                });
            }
        };
        _countdownTimer.Start();
    }

    private string FormatCountdown(int seconds)
    {
        // For example, 125 seconds gives min 2 and sec 5. The seconds are passed as "05", so they
        // always have two digits, and the lbl_otp_sent string resource sets the wording.
        int min = seconds / 60;
        int sec = seconds % 60;
        return GetString(Resource.String.lbl_otp_sent, new Java.Lang.Object[] { min, $"{sec:D2}" });
    }

    protected override void OnDestroy()
    {
        _clockTimer?.Stop();
        _clockTimer?.Dispose();
        // The countdown timer is null if the button was never pressed, hence the null-conditional
        // calls.
        _countdownTimer?.Stop();
        _countdownTimer?.Dispose();
        base.OnDestroy();
    }
}
