/*
 * Contract for fetching the current weather for a city at the given coordinates.
 */
namespace IxveRo.Services.Weather;

public interface IWeatherService
{
    Task<WeatherInfo> GetCurrentWeatherAsync(string city, double latitude, double longitude);
}
