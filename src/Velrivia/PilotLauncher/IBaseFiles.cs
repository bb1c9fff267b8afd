/*
 * Base-file source: CopyAt writes one release file into output, starting at a byte offset.
 */
using System.IO;
using System.Web.Script.Serialization;

namespace Velrivia.PilotLauncher
{
    public interface IBaseFiles
    {
        void CopyAt(string releaseId, ReleaseFile file, long offset, Stream output);
    }
}
