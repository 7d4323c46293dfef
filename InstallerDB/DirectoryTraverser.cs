/*
 * Walks a directory tree depth-first and passes every file that matches a search pattern to a
 * visitor, so one visitor can act on a whole tree.
 */
using System.IO;

namespace InstallerDB
{
    public class DirectoryTraverser
    {
        private IDirectoryVisitor visitor;

        public DirectoryTraverser(IDirectoryVisitor visitor)
        {
            this.visitor = visitor;
        }

        public void Traverse(string path, string extension)
        {
            Traverse(new DirectoryInfo(path), extension);
        }

        private void Traverse(DirectoryInfo dirInfo, string extension)
        {
            // Subdirectories are handled before this folder's own files, so the deepest files are
            // visited first.
            foreach (var subdirInfo in dirInfo.GetDirectories())
                Traverse(subdirInfo, extension);

            foreach (var fileInfo in dirInfo.GetFiles(extension))
                visitor.VisitFile(fileInfo);
        }
    }
}
