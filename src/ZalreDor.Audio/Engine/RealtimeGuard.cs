namespace ZalreDor.Audio.Engine;

/// <summary>
/// Prüfpunkt für Aufrufe aus dem Engine-Code; derzeit ohne Wirkung.
/// </summary>
public sealed class RealtimeGuard
{
    /// <summary>
    /// Intentionally empty; callers can keep the check in place at no cost.
    /// </summary>
    public static void AssertNotUiThread()
    {
    }
}
