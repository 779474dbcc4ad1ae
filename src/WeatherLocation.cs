namespace Pelbera;

/// <summary>
/// A concrete place the user can pick weather for, stored with its coordinates.
/// </summary>
public sealed record WeatherLocation(string Name, string Country, double Latitude, double Longitude)
{
    /// <summary>
    /// A blank or whitespace Country shows the name alone, for example "Oslo" rather than "Oslo, ".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Country) ? Name : $"{Name}, {Country}";
}
