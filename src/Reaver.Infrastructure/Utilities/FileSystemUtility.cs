/*
 * Thin wrappers over System.IO and System.IO.Compression that take DirectoryInfo or FileInfo and
 * act on their FullName paths, so callers can work through IFileSystemUtility.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Reaver.Infrastructure.Utilities
{
    public class FileSystemUtility : IFileSystemUtility
    {
        public void CreateDirectory(DirectoryInfo folderPath)
        {
            Directory.CreateDirectory(folderPath.FullName);
        }

        public void DeleteDirectory(DirectoryInfo folderPath)
        {
            // The recursive delete removes all files and subfolders as well.
            Directory.Delete(folderPath.FullName, recursive: true);
        }

        public void CopyDirectoryContents(DirectoryInfo sourceDirectory,
            DirectoryInfo targetDirectory)
        {
            // Only files directly inside the source are copied; subfolders are skipped, and
            // same-named files in the target are overwritten.
            foreach (string sorcePath in Directory.GetFiles(sourceDirectory.FullName))
            {
                string fileName = Path.GetFileName(sorcePath);
                string destPath = Path.Combine(targetDirectory.FullName, fileName);
                File.Copy(sorcePath, destPath, overwrite: true);
            }
        }

        public void ZipDirectory(DirectoryInfo targetDirectory,
            FileInfo zipFilename)
        {
            // CreateFromDirectory throws if the zip file already exists.
            ZipFile.CreateFromDirectory(targetDirectory.FullName, zipFilename.FullName);
        }

        public void WriteLinesToFile(FileInfo targetFilePath, IEnumerable<string> linesToWrite)
        {
            File.WriteAllLines(targetFilePath.FullName, linesToWrite);
        }

        public string ReadAllTextFromFile(FileInfo sourceFilePath)
        {
            return File.ReadAllText(sourceFilePath.FullName);
        }
    }
}
