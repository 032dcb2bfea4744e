using Steamworks;

/// <summary>
/// Save files in Steam remote storage. Moving and copying are a read, a write and a delete.
/// </summary>
public class SteamCloud
{
	public bool IsFileExists(string filePath)
	{
		return SteamRemoteStorage.FileExists(filePath);
	}

	public bool ReadFile(string filePath, out byte[] data)
	{
		data = new byte[SteamRemoteStorage.GetFileSize(filePath)];
		return IsFileExists(filePath) && SteamRemoteStorage.FileRead(filePath, data, data.Length) == data.Length;
	}

	public bool WriteFile(string filePath, byte[] data)
	{
		return SteamRemoteStorage.FileWrite(filePath, data, data.Length);
	}

	public void DeleteFile(string filePath)
	{
		SteamRemoteStorage.FileDelete(filePath);
	}

	public void MoveFile(string srcFilePath, string dstFilePath)
	{
		CopyFile(srcFilePath, dstFilePath);
		DeleteFile(srcFilePath);
	}

	public void CopyFile(string srcFilePath, string dstFilePath)
	{
		byte[] data;
		if (ReadFile(srcFilePath, out data))
		{
			WriteFile(dstFilePath, data);
		}
	}
}
