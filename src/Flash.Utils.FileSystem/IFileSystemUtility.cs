/*
 * Contract implemented by FileSystemUtility for directory creation, recursive copying with a
 * progress callback and cancellation, file copy, existence and size checks, error-tolerant
 * deletion and file enumeration by pattern.
 */
namespace Flash.Utils.FileSystem;

public interface IFileSystemUtility
{
	FileSystemInfo CreateDirectory(string path);

	StreamWriter CreateText(string path);

	void CopyDirectory(string sourcePath, string destinationPath, Action<string, bool> callback, CancellationToken token);

	void Copy(string sourceFileName, string destFileName, bool overwrite = false);

	bool FileExists(string file);

	bool DirectoryExists(string path);

	void DeleteFileIgnoreErrors(string fileName);

	long GetFileSize(string fileName);

	IEnumerable<string> GetEnumerateFiles(string path, string searchPattern, SearchOption searchOption);
}
