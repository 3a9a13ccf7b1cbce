/*
 * Drives an LED strip by broadcasting an intent with color and brightness extras and, for color
 * changes, also running setprop commands. Hardware detection runs once in the constructor. Every
 * public call returns silently on other hardware, and exceptions are swallowed, so callers never
 * see a failure.
 */
using Android.Content;
using Java.Lang;

namespace RoomBadge;

/// <summary>
/// Styrer LED-listen nederst på Philips 10BDL5054T.
/// </summary>
public class PhilipsLedService
{
    private readonly Context _context;
    /// <summary>
    /// Set once at construction and never re-evaluated.
    /// </summary>
    private bool _isPhilipsDevice;

    // Modellspesifikk kommando for LED-en
    private const string ACTION_SET_LED = "com.philips.led.SET_COLOR";
    private const string EXTRA_COLOR = "color";
    private const string EXTRA_BRIGHTNESS = "brightness";

    public PhilipsLedService(Context context)
    {
        _context = context;
        // Finner selv ut om dette er en Philips-enhet
        _isPhilipsDevice = DetectPhilipsHardware();
    }

    private bool DetectPhilipsHardware()
    {
        // Kjenner igjen Philips 10BDL5054T på systemegenskapene
        var manufacturer = Android.OS.Build.Manufacturer?.ToLower();
        // Defaults to an empty string so Contains cannot throw; a null manufacturer makes the
        // comparison below false.
        var model = Android.OS.Build.Model?.ToLower() ?? "";
        
        // Example: model "XBDL-1" lowercases to "xbdl-1", which contains "bdl", so it matches
        // whatever the manufacturer is.
        return manufacturer?.Contains("philips") == true || 
               model.Contains("10bdl") || 
               model.Contains("bdl");
    }

    /// <summary>
    /// Setter LED-en til en bestemt farge.
    /// </summary>
    public void SetLedColor(LedColor color, int brightness = 100)
    {
        if (!_isPhilipsDevice)
            return;

        try
        {
            var intent = new Intent(ACTION_SET_LED);
            // The enum is sent as its numeric value.
            intent.PutExtra(EXTRA_COLOR, (int)color);
            intent.PutExtra(EXTRA_BRIGHTNESS, brightness);
            _context.SendBroadcast(intent);
            
            // Setter også SystemProperties
            SetSystemProperty("sys.philips.led.color", ((int)color).ToString());
            // Each setprop runs in its own try block, so a failure on the color key does not skip
            // this one.
            SetSystemProperty("sys.philips.led.brightness", brightness.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Slår av LED-en.
    /// </summary>
    public void TurnOffLed()
    {
        if (!_isPhilipsDevice)
            return;

        try
        {
            var intent = new Intent(ACTION_SET_LED);
            // Only brightness 0 is sent, with no color extra.
            intent.PutExtra(EXTRA_BRIGHTNESS, 0);
            _context.SendBroadcast(intent);
        }
        catch { }
    }

    private void SetSystemProperty(string key, string value)
    {
        try
        {
            // Key and value are joined into one command string.
            var process = Runtime.GetRuntime()?.Exec($"setprop {key} {value}");
            // Blocks the calling thread until setprop exits.
            process?.WaitFor();
        }
        catch { }
    }

    public bool IsPhilipsDevice => _isPhilipsDevice;
}
