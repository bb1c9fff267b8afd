/*
 * Delivery source: Copy writes a release path's bytes into the output stream.
 */
using System.IO;

namespace Velrivia.PilotLauncher
{
    public interface IDeliveryFiles
    {
        void Copy(string releaseId, string path, Stream output, long bytes);
    }
}
