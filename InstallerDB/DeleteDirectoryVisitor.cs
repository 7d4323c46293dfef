/*
 * Deletes each file a traversal hands it, clearing the read-only attribute first because
 * File.Delete refuses read-only files. A failure on one file is logged as noncritical and does not
 * stop the traversal.
 */
using System.IO;

namespace InstallerDB
{
    public class DeleteDirectoryVisitor : IDirectoryVisitor
    {
        public void VisitFile(FileInfo fileInfo)
        {
            try
            {
                var attributes = File.GetAttributes(fileInfo.FullName);
                if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(fileInfo.FullName, attributes & ~FileAttributes.ReadOnly);
                File.Delete(fileInfo.FullName);
            }
            catch
            {
                LoggerWrap.NoncriticalMsg("Can't remove \"{0}\" file.", fileInfo.FullName);
            }
        }
    }
}
