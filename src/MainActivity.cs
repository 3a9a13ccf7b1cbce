/*
 * Drives a full-screen landscape room display. OnCreate sends the user to setup or licence screens
 * unless a licence key exists and is active or under temporary access, then binds views, starts a
 * one-second clock and launches InitTabletAsync, which loads events and refreshes them every 30
 * seconds. Each refresh asks TabletApiService for status first and falls back to a locally
 * configured GraphService when that returns null; _useLocalGraph records which source was last
 * used so BookAsync and EndMeetingAsync send changes to the same place. Timer callbacks run off
 * the UI thread, so they update _events and _activeEvent there and pass view work to
 * RunOnUiThread, where UpdateUI renders status, buttons, list and LED colour.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace RoomBadge
{
    [Activity(Label = "Room Badge",
              MainLauncher = true,
              Theme = "@android:style/Theme.Black.NoTitleBar.Fullscreen",
              ScreenOrientation = ScreenOrientation.Landscape)]
    public class MainActivity : Activity
    {
        /// <summary>
        /// Assigned in FindViews; the null-forgiving initialisers rely on FindViews running before
        /// any handler or timer reads them, though later code still null-checks each view.
        /// </summary>
        private TextView _txtRoomName = null!;
        private TextView _txtCapacity = null!;
        private TextView _txtTime = null!;
        private TextView _txtDate = null!;
        private TextView _txtStatus = null!;
        private TextView _txtTimeRemaining = null!;
        private TextView _txtCurrentBooking = null!;
        private View _statusBar = null!;
        private LinearLayout _bookingButtons = null!;
        private LinearLayout _endMeetingBar = null!;
        private Button _btnBook30 = null!;
        private Button _btnBook60 = null!;
        private Button _btnBook90 = null!;
        private Button _btnEndMeeting = null!;
        private ListView _listBookings = null!;
        private TextView _txtNoBookings = null!;

        private PhilipsLedService? _philipsLed;
        private string? _licenseKey;
        private string? _deviceId;
        /// <summary>
        /// The event in progress, or null when the room is free; it decides the occupied state in
        /// UpdateUI and is the event EndMeetingAsync ends.
        /// </summary>
        private CalendarEvent? _activeEvent;
        private List<CalendarEvent> _events = new();
        private Timer? _clockTimer;
        private Timer? _refreshTimer;
        /// <summary>
        /// True after the local Graph fallback was used, set back to false whenever the backend
        /// returns a status.
        /// </summary>
        private bool _useLocalGraph;
        private GraphService? _graphService;
        /// <summary>
        /// The credentials _graphService was built with, compared on each fallback to decide
        /// whether it must be rebuilt.
        /// </summary>
        private string _localTenantId = "";
        private string _localClientId = "";
        private string _localClientSecret = "";
        private string _localRoomEmail = "";

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Keeps the display awake while this activity's window is shown.
            Window?.AddFlags(WindowManagerFlags.KeepScreenOn);
            SetContentView(Resource.Layout.activity_main);

            var prefs = GetSharedPreferences("roombadge", FileCreationMode.Private);
            var licenseKey = prefs?.GetString("license_key", "") ?? "";

            // Without a stored licence key the activity hands over to SetupActivity and finishes,
            // so nothing below runs.
            if (string.IsNullOrEmpty(licenseKey))
            {
                StartActivity(new Android.Content.Intent(this, typeof(SetupActivity)));
                Finish();
                return;
            }

            var isActive = prefs?.GetBoolean("license_active", false) ?? false;
            var tempAccessUntil = prefs?.GetLong("temp_access_until", 0) ?? 0;
            // temp_access_until holds Unix seconds; its default of 0 is never in the future, so a
            // device with license_active false and no future time stored goes to
            // NoLicenseActivity.
            var isTempAccess = tempAccessUntil > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            if (!isActive && !isTempAccess)
            {
                StartActivity(new Android.Content.Intent(this, typeof(NoLicenseActivity)));
                Finish();
                return;
            }

            FindViews();

            var roomName = prefs?.GetString("room_name", "") ?? "";
            if (_txtRoomName != null) _txtRoomName.Text = roomName;

            SetupButtons();

            _philipsLed = new PhilipsLedService(this);
            // The LED starts at the free colour before any events are known, and only on devices
            // the service recognises.
            if (_philipsLed.IsPhilipsDevice) _philipsLed.SetLedColor(LedColor.Green);

            StartClock();
            // Started without awaiting so OnCreate returns at once; InitTabletAsync catches its
            // own exceptions.
            _ = InitTabletAsync(prefs!);
        }

        private void FindViews()
        {
            _txtRoomName = FindViewById<TextView>(Resource.Id.txtRoomName)!;
            _txtCapacity = FindViewById<TextView>(Resource.Id.txtCapacity)!;
            _txtTime = FindViewById<TextView>(Resource.Id.txtTime)!;
            _txtDate = FindViewById<TextView>(Resource.Id.txtDate)!;
            _txtStatus = FindViewById<TextView>(Resource.Id.txtStatus)!;
            _txtTimeRemaining = FindViewById<TextView>(Resource.Id.txtTimeRemaining)!;
            _txtCurrentBooking = FindViewById<TextView>(Resource.Id.txtCurrentBooking)!;
            _statusBar = FindViewById<View>(Resource.Id.statusBar)!;
            _bookingButtons = FindViewById<LinearLayout>(Resource.Id.bookingButtons)!;
            _endMeetingBar = FindViewById<LinearLayout>(Resource.Id.endMeetingBar)!;
            _btnBook30 = FindViewById<Button>(Resource.Id.btnBook30)!;
            _btnBook60 = FindViewById<Button>(Resource.Id.btnBook60)!;
            _btnBook90 = FindViewById<Button>(Resource.Id.btnBook90)!;
            _btnEndMeeting = FindViewById<Button>(Resource.Id.btnEndMeeting)!;
            _listBookings = FindViewById<ListView>(Resource.Id.listBookings)!;
            _txtNoBookings = FindViewById<TextView>(Resource.Id.txtNoBookings)!;
        }

        private void SetupButtons()
        {
            // Each booking button passes its minute count to BookAsync; the returned task is
            // discarded because BookAsync reports its failures with a toast.
            _btnBook30?.SetOnClickListener(new ButtonClickListener(() => _ = BookAsync(15)));
            _btnBook60?.SetOnClickListener(new ButtonClickListener(() => _ = BookAsync(30)));
            _btnBook90?.SetOnClickListener(new ButtonClickListener(() => _ = BookAsync(60)));
            _btnEndMeeting?.SetOnClickListener(new ButtonClickListener(() => _ = EndMeetingAsync()));

            // Triple-tap on the room name opens settings: each tap restarts a one-shot 600 ms
            // timer whose expiry clears the count, so three taps, each within 600 ms of the one
            // before, are needed.
            int tapCount = 0;
            var tapTimer = new System.Timers.Timer(600) { AutoReset = false };
            tapTimer.Elapsed += (s, e) => tapCount = 0;

            _txtRoomName?.SetOnClickListener(new ButtonClickListener(() =>
            {
                tapCount++;
                tapTimer.Stop();
                tapTimer.Start();

                if (tapCount >= 3)
                {
                    // The count is cleared before navigating so that returning from settings needs
                    // three fresh taps.
                    tapCount = 0;
                    tapTimer.Stop();
                    StartActivity(new Android.Content.Intent(this, typeof(SettingsActivity)));
                }
            }));
        }

        private async Task InitTabletAsync(Android.Content.ISharedPreferences prefs)
        {
            try
            {
                // Capacity is shown through a string resource template, and only when a value is
                // stored.
                var capacity = prefs.GetString("capacity", "") ?? "";
                if (!string.IsNullOrEmpty(capacity))
                {
                    RunOnUiThread(() =>
                    {
                        if (_txtCapacity != null)
                            _txtCapacity.Text = GetString(Resource.String.capacity_template, capacity);
                    });
                }

                _licenseKey = prefs.GetString("license_key", "") ?? "";
                // ANDROID_ID identifies this device to the backend together with the licence key;
                // if either is empty, no refresh timer is started and the configuration warning is
                // shown instead.
                _deviceId = Android.Provider.Settings.Secure.GetString(ContentResolver, Android.Provider.Settings.Secure.AndroidId) ?? "";

                if (string.IsNullOrEmpty(_licenseKey) || string.IsNullOrEmpty(_deviceId))
                {
                    RunOnUiThread(ShowConfigWarning);
                    return;
                }

                // The first refresh is awaited before the timer exists, so the first timed refresh
                // comes 30 seconds after it finishes.
                await RefreshEventsAsync();

                _refreshTimer = new Timer(30_000);
                // Elapsed fires on a thread-pool thread and the timer does not wait for this async
                // handler; RefreshEventsAsync catches its own exceptions, since this lambda has no
                // caller to return them to.
                _refreshTimer.Elapsed += async (s, e) => await RefreshEventsAsync();
                _refreshTimer.Start();
            }
            catch (Exception ex)
            {
                RunOnUiThread(() =>
                    Toast.MakeText(this, GetString(Resource.String.api_error, ex.Message), ToastLength.Long)?.Show());
            }
        }

        private async Task RefreshEventsAsync()
        {
            // Only null is checked here; InitTabletAsync already returns before starting the timer
            // when either value is empty.
            if (_licenseKey == null || _deviceId == null) return;

            try
            {
                var status = await TabletApiService.GetStatusAsync(_licenseKey, _deviceId);

                if (status != null)
                {
                    // A restart request from the backend rebuilds the activity instead of
                    // rendering this status.
                    if (status.RestartApp)
                    {
                        RunOnUiThread(RestartActivity);
                        return;
                    }

                    // Førsteordens: backend returnerer data → bruk det
                    _useLocalGraph = false;

                    if (!string.IsNullOrEmpty(status.RoomName))
                    {
                        RunOnUiThread(() => { if (_txtRoomName != null) _txtRoomName.Text = status.RoomName; });
                        // The backend's room name is also saved so OnCreate can show it at the
                        // next start before any network call.
                        GetSharedPreferences("roombadge", FileCreationMode.Private)?.Edit()?.PutString("room_name", status.RoomName)?.Apply();
                    }

                    // Backend events and its current event are taken as given; on this path no
                    // IsActive filtering is done on the device.
                    _events = status.Events;
                    _activeEvent = status.Current;
                    RunOnUiThread(UpdateUI);
                    return;
                }

                // Fall-back: status null → bruk lokal Graph for events.
                await TryLocalGraphFallbackAsync();
            }
            catch
            {
                // Nettverksfeil → vis sist kjente data (forblir som er)
            }
        }

        private async Task TryLocalGraphFallbackAsync()
        {
            var prefs = GetSharedPreferences("roombadge", FileCreationMode.Private);
            var tenant = prefs?.GetString("ms_tenant_id", "") ?? "";
            var clientId = prefs?.GetString("ms_client_id", "") ?? "";
            var secret = prefs?.GetString("ms_client_secret", "") ?? "";
            var email = prefs?.GetString("ms_room_email", "") ?? "";

            if (string.IsNullOrEmpty(tenant) || string.IsNullOrEmpty(clientId) ||
                string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(email))
            {
                RunOnUiThread(ShowConfigWarning);
                return;
            }

            try
            {
                // The GraphService is kept across refreshes, preserving its cached token, and
                // rebuilt only when any of the four stored credentials differs from those it was
                // built with.
                if (_graphService == null ||
                    tenant != _localTenantId || clientId != _localClientId ||
                    secret != _localClientSecret || email != _localRoomEmail)
                {
                    _graphService = new GraphService(tenant, clientId, secret, email);
                    _localTenantId = tenant;
                    _localClientId = clientId;
                    _localClientSecret = secret;
                    _localRoomEmail = email;
                }

                // Set before the fetch, so even if the fetch below fails, bookings and early ends
                // go to Graph until the backend returns a status again.
                _useLocalGraph = true;

                var events = await _graphService.GetTodayEventsAsync();
                _events = events;
                // On this path the active event is derived on the device as the first event whose
                // IsActive is true, in the start-time order GetTodayEventsAsync requests.
                _activeEvent = events.FirstOrDefault(e => e.IsActive);

                RunOnUiThread(UpdateUI);
            }
            catch
            {
                // Any Graph failure, from bad credentials to network errors, shows the
                // configuration warning while _events and _activeEvent keep their previous values.
                RunOnUiThread(ShowConfigWarning);
            }
        }

        private void StartClock()
        {
            // Ticks every second off the UI thread and marshals to it; refreshing TimeRemaining
            // here moves the countdown between the 30-second data refreshes, while free or
            // occupied only changes in UpdateUI.
            _clockTimer = new Timer(1000);
            _clockTimer.Elapsed += (s, e) =>
            {
                RunOnUiThread(() =>
                {
                    var now = DateTime.Now;
                    if (_txtTime != null) _txtTime.Text = now.ToString("HH:mm");
                    if (_txtDate != null) _txtDate.Text = now.ToString(GetString(Resource.String.date_format)!);
                    if (_activeEvent != null && _txtTimeRemaining != null)
                        _txtTimeRemaining.Text = _activeEvent.TimeRemaining;
                });
            };
            _clockTimer.Start();
        }

        private void UpdateUI()
        {
            // The room counts as occupied exactly when an active event is known; this one flag
            // picks the status text and colour, the LED colour, and whether the booking buttons or
            // the end-meeting bar is visible.
            bool isOccupied = _activeEvent != null;
            string statusColor = isOccupied ? "#FF5252" : "#00E676";

            if (_txtStatus != null)
            {
                _txtStatus.Text = isOccupied ? GetString(Resource.String.status_occupied) : GetString(Resource.String.status_free);
                _txtStatus.SetTextColor(Color.ParseColor(statusColor));
            }

            _statusBar?.SetBackgroundColor(Color.ParseColor(statusColor));
            _philipsLed?.SetLedColor(isOccupied ? LedColor.Red : LedColor.Green);

            if (_txtTimeRemaining != null)
                _txtTimeRemaining.Text = _activeEvent?.TimeRemaining ?? "";

            if (_txtCurrentBooking != null)
                _txtCurrentBooking.Text = isOccupied ? _activeEvent!.Title + "  ·  " + _activeEvent.Organizer : "";

            if (_bookingButtons != null)
                _bookingButtons.Visibility = isOccupied ? ViewStates.Gone : ViewStates.Visible;

            if (_endMeetingBar != null)
                _endMeetingBar.Visibility = isOccupied ? ViewStates.Visible : ViewStates.Gone;

            if (_listBookings != null && _txtNoBookings != null)
            {
                if (_events.Count == 0)
                {
                    _listBookings.Visibility = ViewStates.Gone;
                    _txtNoBookings.Visibility = ViewStates.Visible;
                }
                else
                {
                    _listBookings.Visibility = ViewStates.Visible;
                    _txtNoBookings.Visibility = ViewStates.Gone;
                    // A fresh adapter is created on each update because _events is replaced with a
                    // new list rather than modified in place.
                    _listBookings.Adapter = new BookingAdapter(this, _events);
                }
            }
        }

        /// <summary>
        /// Changes only the status and booking text, leaving buttons, list and LED as they were.
        /// </summary>
        private void ShowConfigWarning()
        {
            if (_txtStatus != null)
            {
                _txtStatus.Text = GetString(Resource.String.status_error);
                _txtStatus.SetTextColor(Color.ParseColor("#FFC107"));
            }

            if (_txtCurrentBooking != null)
                _txtCurrentBooking.Text = GetString(Resource.String.api_not_configured);
        }

        private async Task BookAsync(int minutes)
        {
            try
            {
                // The title embeds the minute count through a string resource template.
                var title = GetString(Resource.String.booking_title_template, minutes)!;

                if (_useLocalGraph && _graphService != null)
                {
                    // Local bookings run from the current device time for the requested minutes;
                    // CreateBookingAsync converts both ends to UTC.
                    var now = DateTime.Now;
                    await _graphService.CreateBookingAsync(title, now, now.AddMinutes(minutes));
                }
                else
                {
                    // Without a licence key or device id the backend route returns silently, with
                    // no booking, refresh or toast.
                    if (_licenseKey == null || _deviceId == null) return;
                    await TabletApiService.BookAsync(_licenseKey, _deviceId, minutes, title);
                }

                // Refreshing right away shows the change without waiting for the timer; the
                // refresh asks the backend first, which sets _useLocalGraph back to false whenever
                // a status comes back.
                await RefreshEventsAsync();
            }
            catch (Exception ex)
            {
                RunOnUiThread(() =>
                    Toast.MakeText(this, GetString(Resource.String.booking_failed, ex.Message), ToastLength.Long)?.Show());
            }
        }

        private async Task EndMeetingAsync()
        {
            // With no active event there is nothing to end, so the tap is ignored.
            if (_activeEvent == null) return;

            try
            {
                if (_useLocalGraph && _graphService != null)
                {
                    // Passes the active event's Id; for Graph-loaded events it is empty only when
                    // the response had no id.
                    await _graphService.EndEventEarlyAsync(_activeEvent.Id);
                }
                else
                {
                    if (_licenseKey == null || _deviceId == null) return;
                    await TabletApiService.EndAsync(_licenseKey, _deviceId, _activeEvent.Id);
                }

                await RefreshEventsAsync();
            }
            catch (Exception ex)
            {
                RunOnUiThread(() =>
                    Toast.MakeText(this, GetString(Resource.String.end_meeting_failed, ex.Message), ToastLength.Long)?.Show());
            }
        }

        /// <summary>
        /// Stops both timers so neither fires again for this instance; ClearTask with NewTask
        /// starts a fresh MainActivity alone in a new task, which re-runs the licence checks in
        /// OnCreate.
        /// </summary>
        private void RestartActivity()
        {
            _refreshTimer?.Stop();
            _clockTimer?.Stop();
            var intent = new Android.Content.Intent(this, typeof(MainActivity));
            intent.AddFlags(
                Android.Content.ActivityFlags.ClearTask | Android.Content.ActivityFlags.NewTask
            );
            StartActivity(intent);
            Finish();
        }

        /// <summary>
        /// Stops and disposes both timers and calls TurnOffLed before the base teardown, so no
        /// timer callbacks keep running for a destroyed activity.
        /// </summary>
        protected override void OnDestroy()
        {
            _clockTimer?.Stop();
            _clockTimer?.Dispose();
            _refreshTimer?.Stop();
            _refreshTimer?.Dispose();
            _philipsLed?.TurnOffLed();
            base.OnDestroy();
        }
    }

    /// <summary>
    /// Wraps a C# delegate as an Android click listener; deriving from Java.Lang.Object is what
    /// lets the instance be handed to Android as a Java interface implementation.
    /// </summary>
    internal class ButtonClickListener : Java.Lang.Object, View.IOnClickListener
    {
        private readonly Action _action;
        public ButtonClickListener(Action action) => _action = action;
        public void OnClick(View v) => _action();
    }

    /// <summary>
    /// The same wrapper for long clicks; the delegate's result goes back to Android, where true
    /// marks the long click as handled.
    /// </summary>
    internal class LongClickListener : Java.Lang.Object, View.IOnLongClickListener
    {
        private readonly Func<bool> _action;
        public LongClickListener(Func<bool> action) => _action = action;
        public bool OnLongClick(View v) => _action();
    }
}
