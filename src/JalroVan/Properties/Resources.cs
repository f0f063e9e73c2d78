using System.IO;

namespace JalroVan.Properties
{
    /// <summary>
    /// The license key tables, embedded from the files beside this one. They ship empty: no key is
    /// made, so only the trial period unlocks the application.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] ShortUrlServer_bin { get { return GetResource("ShortUrlServer.bin"); } }
        internal static byte[] ShortUrlServer_sign { get { return GetResource("ShortUrlServer.sign"); } }
        internal static byte[] ShortUrlTrial_bin { get { return GetResource("ShortUrlTrial.bin"); } }
        internal static byte[] ShortUrlTrial_sign { get { return GetResource("ShortUrlTrial.sign"); } }

        private static byte[] GetResource(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("JalroVan.Properties." + name))
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
