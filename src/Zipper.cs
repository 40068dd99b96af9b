using System;
using System.IO;
using System.IO.Compression;
using System.Text;

public class Zipper
{
	// gzip of the UTF-8 text in Base64, so that it travels in a form field and in a text file
	public static string ZipString(string text)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(text);
		MemoryStream zipped = new MemoryStream();
		using (GZipStream gzip = new GZipStream(zipped, CompressionMode.Compress))
		{
			gzip.Write(bytes, 0, bytes.Length);
		}
		return Convert.ToBase64String(zipped.ToArray());
	}

	public static string UnzipString(string zipped)
	{
		using (GZipStream gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(zipped)), CompressionMode.Decompress))
		using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8))
		{
			return reader.ReadToEnd();
		}
	}
}
