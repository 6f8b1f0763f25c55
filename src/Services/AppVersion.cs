namespace LannoLio.Services;

internal static class AppVersion
{
    /// <summary>
    /// The assembly's version in three parts, such as "1.0.0".
    /// </summary>
    public static string Current => typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// True only when both parse and the candidate is greater; anything unparsable is never offered.
    /// </summary>
    public static bool IsNewer(string current, string candidate)
        => Version.TryParse(current, out var have) && Version.TryParse(candidate, out var next) && next > have;
}
