/*
 * Empties a directory in place: deletes each file directly inside it, then each subdirectory
 * recursively, leaving the directory itself.
 */
using System.IO;

namespace ExtensionMethods
{
    public static class MyExtensions
    {
        public static void Clean(this DirectoryInfo directory)
        {
            foreach (FileInfo file in directory.GetFiles())
            {
                file.Delete();
            }
            foreach (DirectoryInfo subDirectory in directory.GetDirectories())
            {
                subDirectory.Delete(true);
            }
        }
    }
}
