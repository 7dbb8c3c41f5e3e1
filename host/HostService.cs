using System;

namespace BelmeRen.Host
{
    /// <summary>
    /// The platform's part of Service: the local content's place, and what a phone opens outside
    /// the app, written to the output.
    /// </summary>
    public class HostService : Service
    {
        public HostService(string localContentPath)
        {
            _instance = this;
            _local_content_path = localContentPath;
        }

        public override bool OpenUri(Uri uri)
        {
            Console.WriteLine($"external browser: {uri}");
            return true;
        }

        public override bool OpenPdf(Uri uri)
        {
            Console.WriteLine($"pdf viewer: {uri}");
            return true;
        }

        public override void ScleenSleepDisabled(bool keepOn)
        {
            Console.WriteLine(keepOn ? "screen sleep: disabled" : "screen sleep: enabled");
        }
    }
}
