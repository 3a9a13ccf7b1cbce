namespace RoomBadge;

/// <summary>
/// Fargen på LED-listen til Philips 10BDL5054T, som RGB-verdi.
/// </summary>
public enum LedColor
{
    Red = 0xFF0000,
    Green = 0x00FF00
}
