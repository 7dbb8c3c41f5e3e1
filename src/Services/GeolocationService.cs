/*
 * Returns the device's last known location, or null when none is cached, the fix comes from a mock
 * provider, or any exception is thrown.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Threading.Tasks;

namespace BelmeRen.Services {
	public static class GeolocationService {
		public static async Task<Location> GetLocationAsync() {
			Location result = null;

			try {
				Location location = await Geolocation.GetLastKnownLocationAsync();
				if(!(null == location || location.IsFromMockProvider)) {
					result = location;
				}
			} catch(FeatureNotSupportedException) {
			} catch(FeatureNotEnabledException) {
			} catch(PermissionException) {
			} catch(Exception) {
			}

			return result;
		}
	}
}
