namespace NetworkUtils
{
	using System;
	using System.IO;

	public class FileReceiving
	{
		public string FilenameNoPath;
		public string FilenameWithPath;
		public byte[] FileBytes;
		public Int64 nTotalBytes;

		public void Clear()
		{
			nTotalBytes = 0;
			FileBytes = null;
			FilenameNoPath = "";
			FilenameWithPath = "";
		}

		/// <summary>
		/// Saves and clears once FileBytes holds at least nTotalBytes, creating the directory
		/// first when the name has one. FileBytes must be set.
		/// </summary>
		public bool CheckFileDone()
		{
			if (FileBytes.Length >= nTotalBytes)
			{
				string strDir = Path.GetDirectoryName(FilenameWithPath);
				if (strDir != "" && ! Directory.Exists(strDir)) Directory.CreateDirectory(strDir);
				File.WriteAllBytes(FilenameWithPath, FileBytes);
				Clear();
				return true;
			}
			return false;
		}
	}
}
