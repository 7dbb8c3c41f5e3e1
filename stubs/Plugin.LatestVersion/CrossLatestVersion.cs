// Stand-in for the store version check (Xam.Plugin.LatestVersion), which is not served here.
// No app store can be reached from this machine, so no newer version is ever known and the
// store cannot be opened. The app calls it only while CHECK_LATEST_VERSION is true, and it is false.
using System;
using System.Threading.Tasks;

namespace Plugin.LatestVersion
{
    public class CrossLatestVersion
    {
        public static CrossLatestVersion Current { get; } = new CrossLatestVersion();

        /// <summary>
        /// With no store to ask, the installed version is the latest one known.
        /// </summary>
        public Task<bool> IsUsingLatestVersion()
        {
            return Task.FromResult(true);
        }

        public Task OpenAppInStore()
        {
            return Task.FromException(new NotSupportedException("No app store can be reached here."));
        }
    }
}
