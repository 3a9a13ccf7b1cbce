using Microsoft.AspNetCore.Builder;
using Xunit;

namespace RoomBadge.Tests;

// One test a job of ../shared/JOBS.md, through the app on the stand-in device.
public class JobTests : DeviceTest
{
    [Fact]
    public void LicenceGate_NoKeyShowsSetup_InactiveKeyWithExpiredTemporaryAccessShowsNoLicense()
    {
        // No preferences file has been written yet, so the first launch lands on setup. The second
        // launch reads a key marked inactive whose temporary access ended 60 seconds ago.
        Assert.StartsWith("[SetupActivity]", Launch());
        Prefs(new { license_key = "KEY", license_active = false, temp_access_until = Now - 60 });
        Assert.StartsWith("[NoLicenseActivity]", Launch());
    }

    [Fact]
    public void Setup_EmptyKeyIsRefusedOnScreen_KeyRefusedByBackendIsSavedInactive()
    {
        StartServers();
        Launch();
        // Saving with an empty key field leaves the app on setup and only prints a toast.
        Assert.StartsWith("[SetupActivity]", Run("tap btnSaveLicense"));
        Assert.Contains("toast Skriv inn lisensnøkkelen", Printed);

        Run("type txtLicenseKey ABC-123");
        Run("tap btnSaveLicense");
        // Until polls for up to about 10 seconds (100 tries, 100 ms apart), giving the backend
        // call time to answer.
        Assert.StartsWith("[NoLicenseActivity]", Until("btnRequestAccess"));
        Assert.Contains("\"license_key\":\"ABC-123\"", SavedPrefs);
        Assert.Contains("\"license_active\":false", SavedPrefs);
    }

    [Fact]
    public void TemporaryAccess_RequestDisablesTheButtonAndCountsDownFromFiveMinutes()
    {
        // The preferences hold only a key, with no active flag and no temporary access, so the
        // launch leaves the request button on screen.
        Prefs(new { license_key = "KEY" });
        Launch();
        var screen = Run("tap btnRequestAccess");
        Assert.Contains("btnRequestAccess \"Be om midlertidig tilgang\" disabled", screen);
        // The countdown starts at 5:00, which is 300 seconds.
        Assert.Contains("txtCountdown \"Forespørsel sendt. Tilgang om 5:00\"", screen);
    }

    [Fact]
    public void MainScreen_ListsTodaysGraphMeetings_OccupiedFreeOrNoBookings()
    {
        // The first meeting began 10 minutes ago and ends in 20, so the room is occupied. The
        // second starts when the first ends.
        StartServers(("Styremøte", -10, 30), ("Lunsj", 20, 10));
        MainScreenPrefs();
        Launch();
        var screen = Until("OPPTATT");
        Assert.Contains("txtStatus \"OPPTATT\" color=#FF5252", screen);
        Assert.Contains("statusBar bg=#FF5252", screen);
        Assert.Contains("txtCurrentBooking \"Styremøte  ·  Kari\"", screen);
        // A regex is used because the end time and the minutes left depend on when the test runs.
        Assert.Matches(@"txtTimeRemaining ""Ledig kl\. \d\d:\d\d \(\d+ min igjen\)""", screen);
        Assert.Contains("bookingStripe bg=#4F6EF7", screen);
        Assert.Contains("bookingTitle \"Styremøte\" color=#FFFFFF", screen);
        Assert.Contains("bookingTitle \"Lunsj\" color=#777777", screen);

        // StartServers stops the previous server and seeds a fresh calendar on a new port, so the
        // app has to be launched again to pick up the new addresses.
        StartServers(("Lunsj", 20, 10));
        Launch();
        screen = Until("LEDIG");
        Assert.Contains("txtStatus \"LEDIG\" color=#00E676", screen);
        Assert.Contains("bookingTitle \"Lunsj\"", screen);
        Assert.DoesNotContain("txtNoBookings", screen);

        StartServers();
        Launch();
        // With an empty calendar, the empty-day text replaces the list.
        Assert.DoesNotContain("listBookings", Until("txtNoBookings \"Ingen bookinger i dag\""));
    }

    [Fact]
    public void QuickBooking_FifteenMinuteButtonBooksThroughGraph()
    {
        StartServers();
        MainScreenPrefs();
        Launch();
        Until("LEDIG");
        Run("tap btnBook30");
        Until("OPPTATT");
        // The seed was empty, so the single event must be the one the app posted through Graph.
        var booked = Assert.Single(Calendar);
        Assert.Equal("Hurtigbooking 15 min", booked.Subject);
        // The length must be 15 minutes, within 0.001 minutes.
        Assert.Equal(15, (booked.End - booked.Start).TotalMinutes, 0.001);
    }

    [Fact]
    public void EndMeeting_MovesTheEndToNowThroughGraph_GraphRefusalShowsToast()
    {
        StartServers(("Styremøte", -10, 30));
        MainScreenPrefs();
        Launch();
        Until("OPPTATT");
        var meeting = Calendar[0];
        lock (Calendar) Calendar.Clear();
        Run("tap btnEndMeeting");
        Until("toast Kunne ikke avslutte møtet: Response status code does not indicate success: 404");

        // The same object goes back with its Id, so the second PATCH finds it.
        lock (Calendar) Calendar.Add(meeting);
        Run("tap btnEndMeeting");
        Until("LEDIG");
        // The end must have moved to a moment within the last 30 seconds.
        Assert.InRange(Calendar[0].End, DateTime.UtcNow.AddSeconds(-30), DateTime.UtcNow);
    }

    [Fact]
    public void NoGraphSettingsOrGraphFailing_ConfigWarning_BookingThroughRefusingBackendFails()
    {
        StartServers();
        // Without the ms_* settings the app shows the warning, and booking goes to the backend,
        // whose fallback answers 403.
        MainScreenPrefs(graph: false);
        Launch();
        Assert.Contains("txtStatus \"IKKE KONFIGURERT\" color=#FFC107", Until("IKKE KONFIGURERT"));
        Run("tap btnBook30");
        Until("toast Bookingen feilet: Response status code does not indicate success: 403");

        MainScreenPrefs();
        // Adding /missing sends Graph calls to the fallback, which also answers 403, so the same
        // warning must appear.
        Environment.SetEnvironmentVariable("ROOMBADGE_GRAPH_URL", Environment.GetEnvironmentVariable("ROOMBADGE_GRAPH_URL") + "/missing");
        Launch();
        Until("IKKE KONFIGURERT");
    }

    [Fact]
    public async Task BackendStatus_GivesRoomAndMeetings_RestartAppStartsMainAgain()
    {
        // The test's own backend: the first answer asks for a restart, the next gives the room.
        var meeting = new CalendarEvent { Id = "m1", Title = "Styremøte", Organizer = "Kari", Start = DateTime.Now.AddMinutes(-5), End = DateTime.Now.AddMinutes(25) };
        var calls = 0;
        var backend = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // Interlocked keeps the count exact even if requests are handled on different threads. The
        // first call asks the app to restart.
        backend.MapGet("/tablet/status", () => Interlocked.Increment(ref calls) == 1
            ? new TabletStatus { RestartApp = true }
            : new TabletStatus { RoomName = "Fjorden", Events = [meeting], Current = meeting });
        await backend.StartAsync();
        Environment.SetEnvironmentVariable("ROOMBADGE_API_URL", backend.Urls.First());
        MainScreenPrefs(graph: false);

        Launch();
        var screen = Until("txtRoomName \"Fjorden\"");
        await backend.StopAsync();
        // Two calls show that the app fetched the status again after the restart request.
        Assert.Equal(2, calls);
        Assert.Contains("txtCurrentBooking \"Styremøte  ·  Kari\"", screen);
        Assert.Contains("\"room_name\":\"Fjorden\"", SavedPrefs);
    }

    [Fact]
    public void Settings_ThreeTapsOnRoomName_SaveRestartsMainWithTheValues()
    {
        StartServers(("Styremøte", -10, 30));
        MainScreenPrefs(graph: false);
        Launch();
        // Two taps keep the main screen; the third tap opens settings.
        Assert.StartsWith("[MainActivity]", Run("tap txtRoomName 2"));
        Assert.StartsWith("[SettingsActivity]", Run("tap txtRoomName"));
        foreach (var field in new[] { "editRoomName Fjorden", "editCapacity 8", "editTenantId t", "editClientId c", "editClientSecret s", $"editRoomEmail {Room}" })
            Run("type " + field);

        Assert.Contains("txtRoomName \"Fjorden\"", Run("tap btnSaveSettings"));
        // The Graph settings typed in make the seeded meeting appear after saving.
        var screen = Until("Styremøte");
        Assert.StartsWith("[MainActivity]", screen);
        Assert.Contains("txtCapacity \"8 personer\"", screen);
        Assert.Contains("\"ms_room_email\":\"rom1@firma.no\"", SavedPrefs);
    }

    [Fact]
    public void PhilipsLed_GreenThenRedWhenOccupied_OffWhenDestroyed_NothingOnOtherMakers()
    {
        StartServers(("Styremøte", -10, 30));
        MainScreenPrefs();
        // With these maker and model values the app prints its LED broadcasts to the console.
        Environment.SetEnvironmentVariable("ROOMBADGE_MANUFACTURER", "Philips");
        Environment.SetEnvironmentVariable("ROOMBADGE_MODEL", "10BDL5054T");
        Launch();
        Until("OPPTATT");
        var led = "broadcast com.philips.led.SET_COLOR ";
        // 65280 is LedColor.Green (0x00FF00), sent first. 16711680 is LedColor.Red (0xFF0000),
        // sent once the meeting shows as occupied.
        Assert.StartsWith(led + "color=65280 brightness=100", Printed);
        Assert.Contains(led + "color=16711680 brightness=100", Printed);

        Environment.SetEnvironmentVariable("ROOMBADGE_MANUFACTURER", "Samsung");
        Environment.SetEnvironmentVariable("ROOMBADGE_MODEL", "Galaxy Tab");
        Launch();
        // Relaunching ends the previous screen, whose last printed line turns the LED off.
        Assert.EndsWith(led + "brightness=0\n", Printed);
        // Only output printed after this point is checked, since Printed accumulates over the
        // whole test.
        var printedBefore = Printed.Length;
        Until("OPPTATT");
        Assert.DoesNotContain("broadcast", Printed[printedBefore..]);
    }
}
