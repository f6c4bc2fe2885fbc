/*
 * Declares file system operations over paths and file information objects, and IStorage inherits
 * them. Several methods return a bool and hand their results or errors back through out
 * parameters, as GetItemsFromDirectory and SetFileAttributes do.
 */
using System;
using System.IO;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace IBusinessLogic.Entities.FileSystem;

public interface IFileSystem
{
    /// <summary>
    /// Splits a directory's content into files, directories and invalid entries of each kind
    /// through out arrays, and also returns an error message. Sorting and a search pattern are
    /// optional.
    /// </summary>
    bool GetItemsFromDirectory(string directory, out string[] files, out string[] directories, out string[] invalidFiles, out string[] invalidDirectories, out string errorMessage, bool sortDirectories = false, string searchPattern = null);
    IFileInformation GetFileInformation(string path);
    IDirectoryInformation GetDirectoryInformation(string path);
    FileAttributes GetAttributes(string path);
    bool SetFileAttributes(string file, IFileInformation fileInformation, out Exception exception);
    string GetDirectoryName(string path);
    bool DirectoryExists(string path);
    bool FileOrFolderExists(string path);
    bool CreateFolderIfNotExists(string path);
    void CreateDirectory(IDirectoryInformation directoryInformation);
    /// <summary>
    /// fileName is passed by ref, so the method can hand a changed name back to the caller.
    /// </summary>
    bool FileExists(IFileInformation fileInformation, bool renameWithoutOriginalFileName, ref string fileName, bool skipModificationDateCheck);
    bool ContainsFiles(string[] paths, bool recursize = false);
    /// <summary>
    /// This overload also reports a count through an out parameter, as the ContainsFolders overload
    /// below does.
    /// </summary>
    bool ContainsFiles(string[] paths, out int fileCount);
    bool ContainsFolders(string[] paths);
    bool ContainsFolders(string[] paths, out int folderCount);
    bool IsFile(string path);
    bool IsFolder(string path);
    int GetItemCountFromPath(string path, string searchPattern = null);
    string GetCommonPath(string[] paths);
    bool CopyFile(string source, string destination);
    void MoveFile(string source, string destination);
    bool Delete(string path);
}
