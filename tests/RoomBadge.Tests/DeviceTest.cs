using System.Text.Json;
using Android.App;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RoomBadge.Servers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoomBadge.Tests;

// The app as the stand-in device starts it: a fresh preferences folder per test, the console's output captured,
// and stubs/Servers on a free loopback port with the app's three addresses pointed at it.
public abstract class DeviceTest : IDisposable
{
    protected const string Room = "rom1@firma.no";
    private readonly string _data = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter _output = new();
    private WebApplication? _servers;

    /// <summary>
    /// Console output and environment variables are process-wide, which is why test parallelization
    /// is off for the assembly. Each test resets them here.
    /// </summary>
    protected DeviceTest()
    {
        Console.SetOut(_output);
        Environment.SetEnvironmentVariable("ROOMBADGE_DATA_DIR", _data);
        // Cleared so that a maker set by an earlier test does not carry over.
        Environment.SetEnvironmentVariable("ROOMBADGE_MANUFACTURER", null);
        Environment.SetEnvironmentVariable("ROOMBADGE_MODEL", null);
    }

    protected static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    protected string Printed
    {
        // The read holds the lock on Console.Out so that it does not run alongside a write from
        // the app's threads.
        get { lock (Console.Out) return _output.ToString(); }
    }

    protected string SavedPrefs => File.ReadAllText(Path.Combine(_data, "roombadge.json"));

    protected List<GraphEvent> Calendar => _servers!.Services.GetRequiredService<List<GraphEvent>>();

    // Meetings of the room: subject, start in minutes from now, length in minutes.
    protected void StartServers(params (string Subject, int FromNow, int Minutes)[] meetings)
    {
        // A test may call this again with other meetings, so the earlier servers stop first.
        _servers?.StopAsync().Wait();
        var seed = Path.Combine(_data, "seed.json");
        File.WriteAllText(seed, JsonSerializer.Serialize(meetings.Select(m =>
            new { room = Room, subject = m.Subject, organizer = "Kari", fromNow = m.FromNow, minutes = m.Minutes })));
        // Port 0 lets the system choose a free port. The real address is only known from Urls
        // after the start.
        _servers = Program.Create(["--urls", "http://127.0.0.1:0", "--seed", seed]);
        _servers.StartAsync().Wait();
        var url = _servers.Urls.First();
        // The API lives under /api. Login and Graph answer at the root.
        Environment.SetEnvironmentVariable("ROOMBADGE_API_URL", url + "/api");
        Environment.SetEnvironmentVariable("ROOMBADGE_LOGIN_URL", url);
        Environment.SetEnvironmentVariable("ROOMBADGE_GRAPH_URL", url);
    }

    protected void Prefs(object values) => File.WriteAllText(Path.Combine(_data, "roombadge.json"), JsonSerializer.Serialize(values));

    // Behind the licence gate where the NoLicense wait leaves the app: a key and temporary access for 30 minutes.
    protected void MainScreenPrefs(bool graph = true) => Prefs(graph
        ? new { license_key = "KEY", temp_access_until = Now + 1800, ms_tenant_id = "t", ms_client_id = "c", ms_client_secret = "s", ms_room_email = Room }
        : new { license_key = "KEY", temp_access_until = Now + 1800 });

    protected static string Launch()
    {
        Host.Launch();
        return Host.Run("screen");
    }

    protected static string Run(string command) => Host.Run(command);

    // Waits until the screen or the console shows the text; returns the screen.
    protected string Until(string text)
    {
        // At most 100 polls of 100 ms, so about ten seconds before the assert fails.
        for (var i = 0; i < 100 && !Run("screen").Contains(text) && !Printed.Contains(text); i++) Thread.Sleep(100);
        var screen = Run("screen");
        Assert.True(screen.Contains(text) || Printed.Contains(text), $"never shown: {text}\n{screen}\n{Printed}");
        return screen;
    }

    public void Dispose() => _servers?.StopAsync().Wait();
}
