/*
 * Turns numeric WMO weather codes into a short label and an icon. The day flag only matters for
 * codes 0 to 2, where it picks a sun or a moon style icon. Codes outside the listed ranges fall
 * back to "Cloudy" with the cloud icon.
 */
namespace VelleDex.Core;

public enum WeatherIcon
{
    /// <summary>
    /// Only Moon and PartlyCloudyNight are night variants; every other icon is used regardless of
    /// the day flag.
    /// </summary>
    Sun, Moon, PartlySunny, PartlyCloudyNight, Cloud, Fog, Drizzle, Rain, Snow, Storm
}

/// <summary>
/// For example, Describe(81) gives ("Rain", Rain), Describe(0, false) gives ("Clear", Moon), and an
/// unlisted code such as 4 gives ("Cloudy", Cloud).
/// </summary>
public sealed record WeatherCondition(string Text, WeatherIcon Icon);

/// <summary>The one place a forecast code becomes words. Pure.</summary>
public static class Weather
{
    /// <summary>WMO weather interpretation codes (https://open-meteo.com/) to text and an icon.</summary>
    public static WeatherCondition Describe(int code, bool day = true) => code switch
    {
        0 => new("Clear", day ? WeatherIcon.Sun : WeatherIcon.Moon),
        1 or 2 => new("Partly cloudy", day ? WeatherIcon.PartlySunny : WeatherIcon.PartlyCloudyNight),
        3 => new("Overcast", WeatherIcon.Cloud),
        45 or 48 => new("Fog", WeatherIcon.Fog),
        >= 51 and <= 57 => new("Drizzle", WeatherIcon.Drizzle),
        >= 61 and <= 67 => new("Rain", WeatherIcon.Rain),
        >= 71 and <= 77 => new("Snow", WeatherIcon.Snow),
        >= 80 and <= 82 => new("Rain", WeatherIcon.Rain),
        85 or 86 => new("Snow", WeatherIcon.Snow),
        >= 95 and <= 99 => new("Thunderstorm", WeatherIcon.Storm),
        _ => new("Cloudy", WeatherIcon.Cloud),
    };
}
