/*
 * Computes MD5 digests as 32-character lowercase hex strings, from a file path, an open stream or
 * UTF-8 encoded text.
 */
using System.Security.Cryptography;
using System.Text;

namespace Flash.Utils.Cryptography;

public static class MD5Calculator
{
	public static string GetMD5ChecksumFrom(string filePath)
	{
		string checksum = "";
		using (MD5 md5 = MD5.Create())
		{
			using (var stream = File.OpenRead(filePath))
			{
				var hash = md5.ComputeHash(stream);
				// BitConverter yields dash-separated uppercase pairs, so dropping dashes and
				// lowercasing matches the x2 output used for text input.
				checksum = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
			}
		}

		return checksum;
	}

	public static string GetMD5ChecksumRaw(Stream raw)
	{
		// A null stream raises FileNotFoundException; a non-null stream is hashed from its current
		// position and left open for the caller.
		if(raw == null){
			throw new FileNotFoundException();
		}

		string checksum = "";
		using (MD5 md5 = MD5.Create())
		{
			var hash = md5.ComputeHash(raw);
			checksum = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
		}

		return checksum;
	}


	public static string GetMD5Checksum(string plainText)
	{
		using (MD5 md5 = MD5.Create())
		{
			byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(plainText));
			var sb = new StringBuilder();
			for (int i = 0; i < hash.Length; i++)
			{
				sb.Append(hash[i].ToString("x2"));
			}
			return sb.ToString();
		}
	}
}
