using System.IO;
using Railroader.Modding;

namespace Briritor.LiveMap
{
    internal static class LiveMapMod
    {
        internal const string Version = "railcom-0.6.25";

        /// <summary>
        /// Set by LiveMapHost.Init and null before it, so callers use ?.
        /// </summary>
        internal static IModLogger Log { get; set; }

        /// <summary>The folder that holds the live map's key and settings.</summary>
        internal static string Directory { get; set; }
    }
}
