/*
 * Wraps System.IO file and directory calls behind IFileSystemUtility, logging through the injected
 * logger. CopyDirectory mirrors a tree: it first lists every subdirectory and file under the
 * source, then recreates the directories and finally copies the files. It reports each new path to
 * the callback and checks the cancellation token before each step.
 */
using System.Text.RegularExpressions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Utils.FileSystem;

public class FileSystemUtility : IFileSystemUtility
{
	private readonly ICSWLogger _logger;

	public FileSystemUtility(ICSWLogger logger)
	{
		_logger = logger;
	}

	public FileSystemInfo CreateDirectory(string path) => Directory.CreateDirectory(path);

	public StreamWriter CreateText(string path) => File.CreateText(path);

	public void CopyDirectory(string sourcePath, string destinationPath, Action<string, bool> callback, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();

		var directories = Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories);
		IEnumerable<string> allFilesInSource = Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories);

		token.ThrowIfCancellationRequested();

		Directory.CreateDirectory(destinationPath);
		// Only the first occurrence of the escaped source path is replaced, so copying source /a
		// to /b maps /a/x/a to /b/x/a.
		var regex = new Regex(Regex.Escape(sourcePath), RegexOptions.Compiled);
		foreach (var dirPath in directories)
		{
			token.ThrowIfCancellationRequested();
			var dir = regex.Replace(dirPath, destinationPath, 1);
			Directory.CreateDirectory(dir);

			_logger.LogInfo($"Created directory {dir}");
			// The callback's bool is true for a created directory and false for a copied file.
			callback(dir, true);
		}

		foreach (var sourceFilePath in allFilesInSource)
		{
			token.ThrowIfCancellationRequested();
			var destFilePath = regex.Replace(sourceFilePath, destinationPath, 1);

			// Existing destination files are overwritten.
			File.Copy(sourceFilePath, destFilePath, true);

			_logger.LogInfo($"Copied file to {destFilePath}");
			callback(destFilePath, false);
		}
	}

	public void Copy(string sourceFileName, string destFileName, bool overwrite = false) => File.Copy(sourceFileName, destFileName, overwrite);

	public bool FileExists(string file) => File.Exists(file);

	public bool DirectoryExists(string directory) => Directory.Exists(directory);

	public void DeleteFileIgnoreErrors(string fileName)
	{
		try
		{
			File.Delete(fileName);
		}
		catch(Exception exc)
		{
			// Any exception, not only IO errors, is logged as a warning and swallowed.
			_logger.LogWarn($"Unable to delete file {fileName}, error: {exc.Message}. The error will be ignored.");
		}
	}

	public long GetFileSize(string fileName)
	{
		var fileInfo = new FileInfo(fileName);
		return fileInfo.Length;
	}

	public IEnumerable<string> GetEnumerateFiles(string path, string searchPattern, SearchOption searchOption)
	{
		return Directory.EnumerateFiles(path, searchPattern, searchOption);
	}
}
