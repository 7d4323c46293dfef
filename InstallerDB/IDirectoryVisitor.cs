/*
 * Callback contract that receives files, one FileInfo per call.
 */
using System.IO;

namespace InstallerDB
{
    public interface IDirectoryVisitor
    {
        void VisitFile(FileInfo fileInfo);
    }
}
