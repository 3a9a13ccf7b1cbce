/*
 * Shows six text settings from the private "roombadge" preferences in edit fields and writes them
 * back when the save button is pressed. OnCreate and Save walk the same Fields table, so each key
 * is read into and saved from the same field. Save then starts MainActivity on a cleared task, so
 * it comes up anew with the stored values.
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
public class SettingsActivity : Activity
{
    // Innstillingene som MainActivity leser, og feltet for hver.
    private static readonly (string Key, int FieldId)[] Fields =
    {
        ("room_name", Resource.Id.editRoomName),
        ("capacity", Resource.Id.editCapacity),
        ("ms_tenant_id", Resource.Id.editTenantId),
        ("ms_client_id", Resource.Id.editClientId),
        ("ms_client_secret", Resource.Id.editClientSecret),
        ("ms_room_email", Resource.Id.editRoomEmail)
    };

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        Window?.AddFlags(WindowManagerFlags.KeepScreenOn);
        SetContentView(Resource.Layout.activity_settings);

        var prefs = GetSharedPreferences("roombadge", FileCreationMode.Private);
        foreach (var (key, fieldId) in Fields)
        {
            var field = FindViewById<EditText>(fieldId);
            // A key that was never saved shows as an empty field, and so does a missing
            // preferences store.
            if (field != null) field.Text = prefs?.GetString(key, "") ?? "";
        }

        FindViewById<Button>(Resource.Id.btnSaveSettings)?.SetOnClickListener(new ButtonClickListener(Save));
    }

    private void Save()
    {
        var editor = GetSharedPreferences("roombadge", FileCreationMode.Private)?.Edit();
        foreach (var (key, fieldId) in Fields)
            editor?.PutString(key, FindViewById<EditText>(fieldId)?.Text?.Trim() ?? "");
        editor?.Apply();

        var intent = new Intent(this, typeof(MainActivity));
        // ClearTask together with NewTask empties the activity stack, so Back from MainActivity
        // can't return to this screen.
        intent.AddFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
        StartActivity(intent);
        Finish();
    }
}
