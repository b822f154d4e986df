namespace ELM.Model
{
    /// <summary>
    /// GPS preset coordinates for common cities.
    /// Returned by <see cref="GeoPositionPresets.All"/>. Allows to have an array of all the coordinates.
    /// </summary>
    /// <param name="Name">Place name</param>
    /// <param name="Latitude">Lattitude</param>
    /// <param name="Longitude">Longitude</param>
    public sealed record GeoPositionPreset( string Name, double Latitude, double Longitude )
    {
        /// <summary>
        /// Returns the place name
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// GPS preset coordinates for common cities.
    /// </summary>
    public static class GeoPositionPresets
    {
        /// <summary>
        /// Find preset by GPS coordinates
        /// </summary>
        public static GeoPositionPreset? FindByCoordinates(
            double latitude,
            double longitude
        ) => All.FirstOrDefault(
            p => p.Latitude == latitude && p.Longitude == longitude
        );

        /// <summary>
        /// All cities with their GPS coordinates.
        /// </summary>
        public static IReadOnlyList<GeoPositionPreset> All { get; } = [
            new( "Berlin",      52.5233,   13.4127),
            new( "Canberra",   -35.2828,  149.1314),
            new( "Frankfurt",   50.1167,    8.6833),
            new( "Houston",     29.7631,  -95.3631),
            new( "London",      51.5171,   -0.1062),
            new( "Los Angeles", 34.0522, -118.2428),
            new( "Montreal",    45.5081,  -73.5550),
            new( "New York",    40.7142,  -74.0064),
            new( "Paris",       48.8742,    2.3470),
            new( "San Francisco",37.7750, -122.4183),
            new( "São Paulo",  -23.5000,  -46.6167),
            new( "Shanghai",    31.2000,  121.5000),
            new( "Stockholm",   59.3300,   18.0700),
            new( "Tokyo",       35.6833,  139.7667),
            new( "Vancouver",   49.2505, -123.1119),
        ];
    }
}
