/*
 * Abstracts file reads, writes, copies and timestamps, together with deserializing content either
 * to a runtime Type or from XML into T.
 */
namespace Flash.Utils.FileSystem;

public interface IFileProvider
{
	object DeserializeObject(string content, Type type);
	T DeserializeXmlObject<T>(string content);
	DateTime GetLastWriteTime(string path);
	string ReadAllText(string file);
	void WriteAllText(string path, string content);
	Task WriteAllTextAsync(string path, string content);

	void CopyFile(string sourceFileName, string destFileName, bool overwrite);
	bool FileExists(string path);
}
