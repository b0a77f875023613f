/*
 * Wraps file reads, writes, copies and JSON or XML deserialization behind IFileProvider. Each call
 * passes straight to System.IO, Json.NET or XmlSerializer with no extra checks or handling.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Flash.Utils.FileSystem;

public class FileProvider : IFileProvider
{
	public object DeserializeObject(string content, Type type)
	{
		return JsonConvert.DeserializeObject(content, type);
	}

	public T DeserializeXmlObject<T>(string content)
	{
		using var reader = new StringReader(content);
		// The reader is disposed when the method returns, after the serializer built for T has
		// read it.
		return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
	}

	public DateTime GetLastWriteTime(string path)
	{
		// The time is local time, as File.GetLastWriteTime returns it.
		return File.GetLastWriteTime(path);
	}

	public string ReadAllText(string file)
	{
		return File.ReadAllText(file);
	}

	public void WriteAllText(string path, string content)
	{
		File.WriteAllText(path, content);
	}

	public Task WriteAllTextAsync(string path, string content)
	{
		return File.WriteAllTextAsync(path, content);
	}

	public void CopyFile(string sourceFileName, string destFileName, bool overwrite)
	{
		File.Copy(sourceFileName, destFileName, overwrite);
	}

	public bool FileExists(string path)
	{
		return File.Exists(path);
	}
}
