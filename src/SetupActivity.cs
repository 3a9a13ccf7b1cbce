/*
 * Takes a licence key and checks it against the backend together with this device's Android ID. It
 * then stores the key and whether the backend accepted it, and moves on to MainActivity. The save
 * button starts SaveAsync without awaiting it, so SaveAsync handles its own errors and shows them
 * as toasts.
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
public class SetupActivity : Activity
{
    private EditText? _txtLicenseKey;

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        Window?.AddFlags(WindowManagerFlags.KeepScreenOn);
        SetContentView(Resource.Layout.activity_setup);

        _txtLicenseKey = FindViewById<EditText>(Resource.Id.txtLicenseKey);
        FindViewById<Button>(Resource.Id.btnSaveLicense)?.SetOnClickListener(new ButtonClickListener(() => _ = SaveAsync()));
    }

    private async Task SaveAsync()
    {
        var licenseKey = _txtLicenseKey?.Text?.Trim() ?? "";
        // Whitespace alone counts as empty after the trim, and nothing is sent or stored.
        if (string.IsNullOrEmpty(licenseKey))
        {
            Toast.MakeText(this, GetString(Resource.String.license_key_required), ToastLength.Long)?.Show();
            return;
        }

        try
        {
            var deviceId = Android.Provider.Settings.Secure.GetString(ContentResolver, Android.Provider.Settings.Secure.AndroidId) ?? "";
            var status = await TabletApiService.GetStatusAsync(licenseKey, deviceId);

            // A rejected key is still stored, with license_active false, and the screen still
            // moves on to MainActivity.
            GetSharedPreferences("roombadge", FileCreationMode.Private)?.Edit()?
                .PutString("license_key", licenseKey)
                .PutBoolean("license_active", status != null)
                .Apply();

            RunOnUiThread(() =>
            {
                StartActivity(new Intent(this, typeof(MainActivity)));
                Finish();
            });
        }
        catch (Exception ex)
        {
            // A failed request or an unreadable response stores nothing and leaves this screen
            // open for another try.
            RunOnUiThread(() =>
                Toast.MakeText(this, GetString(Resource.String.api_error, ex.Message), ToastLength.Long)?.Show());
        }
    }
}
