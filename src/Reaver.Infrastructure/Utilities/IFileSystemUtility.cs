/*
 * Declares one operation: creating the directory described by a DirectoryInfo.
 */
using System.IO;

namespace Reaver.Infrastructure.Utilities
{
    public interface IFileSystemUtility
    {
        void CreateDirectory(DirectoryInfo folderPath);
    }
}
