using System.Net;
using System.Net.Sockets;
using Xunit;

namespace RoomBadge.Tests;

// The rules the jobs rest on.
public class RuleTests
{
    [Fact]
    public void CalendarEvent_ActiveFromStartUntilBeforeEnd_TimeLeftOnlyWhileActive()
    {
        var now = DateTime.Now;
        var running = new CalendarEvent { Start = now.AddMinutes(-1), End = now.AddMinutes(10).AddSeconds(30) };
        Assert.True(running.IsActive);
        // With 10 minutes 30 seconds left, the text shows 10 min.
        Assert.Equal($"Ledig kl. {running.End:HH:mm} (10 min igjen)", running.TimeRemaining);

        // A meeting ending at now is inactive and has empty time-left text.
        var ended = new CalendarEvent { Start = now.AddMinutes(-30), End = now };
        Assert.False(ended.IsActive);
        Assert.Equal("", ended.TimeRemaining);
        Assert.False(new CalendarEvent { Start = now.AddMinutes(1), End = now.AddMinutes(30) }.IsActive);
    }

    [Fact]
    public async Task TabletApiService_NetworkFailureThrows_SoTheLastDataStays()
    {
        // Binding port 0 gets a free port, and stopping the listener leaves nothing listening
        // there, so the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("ROOMBADGE_API_URL", $"http://127.0.0.1:{closedPort}");
        // The calls throw rather than return a value, which lets the caller keep its last data.
        await Assert.ThrowsAsync<HttpRequestException>(() => TabletApiService.GetStatusAsync("KEY", "device"));
        await Assert.ThrowsAsync<HttpRequestException>(() => TabletApiService.EndAsync("KEY", "device", "m1"));
    }
}
