/*
 * Fetches the current temperature, day/night flag and weather code for a pair of coordinates from
 * the Open-Meteo forecast API and maps them into a WeatherInfo. Any failure, including offline use
 * or a timeout, returns a result with only City set and IsSuccess false.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using System.Globalization;

namespace IxveRo.Services.Weather;

public class WeatherInfo
{
    public string City { get; set; } = string.Empty;
    /// <summary>
    /// Stays null when the fetch fails; in that case WeatherCode is 0 and IsDay is false as well.
    /// </summary>
    public double? Temperature { get; set; }
    public int WeatherCode { get; set; }
    public bool IsDay { get; set; }
    public bool IsSuccess { get; set; }
}

public class WeatherService : IWeatherService
{
    /// <summary>
    /// A single client is shared by all instances. The 10-second limit turns a slow response into
    /// an exception that the catch below absorbs.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    private class OpenMeteoResponse
    {
        [JsonPropertyName("current")]
        public CurrentWeather? Current { get; set; }
    }

    private class CurrentWeather
    {
        [JsonPropertyName("temperature_2m")]
        public double Temperature_2m { get; set; }
        [JsonPropertyName("is_day")]
        public int Is_Day { get; set; }
        [JsonPropertyName("weather_code")]
        public int Weather_Code { get; set; }
    }

    public async Task<WeatherInfo> GetCurrentWeatherAsync(string city, double latitude, double longitude)
    {
        var result = new WeatherInfo { City = city, IsSuccess = false };
        try
        {
            // Invariant formatting keeps a point as the decimal separator, for example -12.5, even
            // under cultures that use a comma.
            var url = $"https://api.open-meteo.com/v1/forecast?latitude={latitude.ToString(CultureInfo.InvariantCulture)}&longitude={longitude.ToString(CultureInfo.InvariantCulture)}&current=temperature_2m,is_day,weather_code";
            var response = await _httpClient.GetFromJsonAsync<OpenMeteoResponse>(url);
            if (response?.Current != null)
            {
                result.Temperature = response.Current.Temperature_2m;
                result.WeatherCode = response.Current.Weather_Code;
                // The API sends is_day as 1 or 0.
                result.IsDay = response.Current.Is_Day == 1;
                result.IsSuccess = true;
            }
        }
        catch
        {
            // Falla silenciosamente para offline
        }
        return result;
    }
}
