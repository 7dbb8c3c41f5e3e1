// Device stand-in: takes the place of the Xamarin.Essentials package at run time, where no phone
// is. Only the members that the app calls, with the package's signatures and enum numbers. The
// device's state comes from the settings DEVICE_LOCATION ("lat,lon"; unset: no location) and
// DEVICE_NETWORK ("none": no internet); what the browser and the map app would open is written
// to the output.
using System;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        /// <summary>
        /// A phone keeps a history of the versions it ran; the stand-in keeps none.
        /// </summary>
        public static void Track()
        {
        }

        public static string CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
    }

    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess =>
            Environment.GetEnvironmentVariable("DEVICE_NETWORK") == "none" ? NetworkAccess.None : NetworkAccess.Internet;
    }

    public enum DistanceUnits
    {
        Kilometers = 0,
        Miles = 1
    }

    public class Location
    {
        private const double MeanEarthRadiusInKilometers = 6371.0;
        private const double KilometersPerMile = 1.609344;

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool IsFromMockProvider { get; set; }

        /// <summary>
        /// Great-circle distance by the haversine formula.
        /// </summary>
        public static double CalculateDistance(Location locationStart, Location locationEnd, DistanceUnits units)
        {
            double lat1 = ToRadians(locationStart.Latitude), lat2 = ToRadians(locationEnd.Latitude);
            double dLat = lat2 - lat1, dLon = ToRadians(locationEnd.Longitude - locationStart.Longitude);
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2), 2);
            double kilometers = 2 * MeanEarthRadiusInKilometers * Math.Asin(Math.Min(1, Math.Sqrt(a)));
            return units == DistanceUnits.Miles ? kilometers / KilometersPerMile : kilometers;
        }

        private static double ToRadians(double degrees) => degrees * Math.PI / 180;
    }

    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync()
        {
            string setting = Environment.GetEnvironmentVariable("DEVICE_LOCATION");
            if (string.IsNullOrEmpty(setting))
            {
                return Task.FromResult<Location>(null);
            }
            string[] parts = setting.Split(',');
            return Task.FromResult(new Location(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture)));
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred = 0,
        External = 1
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri) => OpenAsync(uri, BrowserLaunchMode.SystemPreferred);

        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            Console.WriteLine($"browser: {uri}");
            return Task.CompletedTask;
        }
    }

    public enum NavigationMode
    {
        None = 0,
        Default = 1,
        Bicycling = 2,
        Driving = 3,
        Transit = 4,
        Walking = 5
    }

    public class MapLaunchOptions
    {
        public string Name { get; set; }
        public NavigationMode NavigationMode { get; set; }
    }

    public static class Map
    {
        public static Task OpenAsync(Location location, MapLaunchOptions options)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "map: {0} at {1}, {2}", options.Name, location.Latitude, location.Longitude));
            return Task.CompletedTask;
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message)
            : base(message)
        {
        }
    }
}
