/*
 * Wraps System.IO calls for files kept under Application.persistentDataPath, plus one read from
 * Application.streamingAssetsPath. Most methods take a relative name and resolve it through
 * pathForDocumentsFile, which also creates the parent folder, so even a read can leave an empty
 * directory behind. The FromPath variants take a full path as given. Readers return null when the
 * file is absent instead of throwing, and the folder helpers pick the first file that matches a
 * search pattern.
 */
using System.Collections;
using System.IO;
using System.Net.NetworkInformation;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

public static class FileUtil
{

    public static void WriteAllBytes(byte[] data, string filename)
    {
        string path = pathForDocumentsFile(filename);
        Debug.Log("WriteAllBytes: " + path);
        File.WriteAllBytes(path, data);
    }

    /// <summary>
    /// Writes with WriteLine, so the file ends with a newline after str; FileMode.Create truncates
    /// any existing content.
    /// </summary>
    public static void writeStringToFile(string str, string filename)
    {
        FileStream fs = new FileStream(pathForDocumentsFile(filename), FileMode.Create, FileAccess.Write);
        StreamWriter sw = new StreamWriter(fs);
        sw.WriteLine(str);
        sw.Close();
        fs.Close();
    }
    /// <summary>
    /// FileMode.Append creates the file when it is missing, and each call adds str plus a newline,
    /// so three calls yield three lines.
    /// </summary>
    public static void appendStringToFile(string str, string filename)
    {
        FileStream fs = new FileStream(pathForDocumentsFile(filename), FileMode.Append, FileAccess.Write);
        StreamWriter sw = new StreamWriter(fs);
        sw.WriteLine(str);
        sw.Close();
        fs.Close();
    }

    public static void writeStringToFileFromPath(string str, string path)
    {
        FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        StreamWriter sw = new StreamWriter(fs);
        sw.WriteLine(str);
        sw.Close();
        fs.Close();
    }

    /// <summary>
    /// Read a string from a given file path
    /// </summary>
    /// <param name="filename">file name with extendion</param>
    public static string readStringFromFile(string filename)
    {
        string path = pathForDocumentsFile(filename);
        if (File.Exists(path))
        {
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(fs);
            string str = sr.ReadToEnd();
            sr.Close();
            fs.Close();
            return str;
        }

        return null;
    }

    public static byte[] readByteFromFile(string filename)
    {
        string path = pathForDocumentsFile(filename);
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }
        return null;
    }

    public static string readStringFromFileFromPath(string path)
    {
        if (File.Exists(path))
        {
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(fs);
            string str = sr.ReadToEnd();
            sr.Close();
            fs.Close();
            return str;
        }
        
        return null;

    }

    /// <summary>
    /// Resolves filename against persistentDataPath, creates its parent folder as a side effect,
    /// then returns the absolute path. Path.Combine returns filename unchanged when it is already
    /// rooted, which is how GetDataFileType can pass full paths back through readByteFromFile.
    /// </summary>
    public static string pathForDocumentsFile(string filename)
    {
        string filePath = Path.Combine(Application.persistentDataPath, filename);

        // 디렉터리 생성
        string directory = Path.GetDirectoryName(filePath);
        Debug.Log("directory:" + directory);

        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        return Path.GetFullPath(filePath);
    }
    /// <summary>
    /// Same resolution and folder creation as pathForDocumentsFile, without the log line. Only the
    /// parent of the result is created: for "a/b" the folder "a" exists afterwards, but "b" itself
    /// may not, so the Directory.Exists checks in the callers can still fail.
    /// </summary>
    public static string GetPath(string filename)
    {
        string filePath = Path.Combine(Application.persistentDataPath, filename);

        // 디렉터리 생성
        string directory = Path.GetDirectoryName(filePath);


        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        return Path.GetFullPath(filePath);
    }
    /// <summary>
    /// Reads the whole file synchronously before the single yield, so the callback fires during the
    /// first MoveNext. The callback receives (text, null, fileName) on success and (null, message,
    /// fileName) when the file is missing.
    /// </summary>
    public static IEnumerator CoReadStreamingAsset(string fileName, UnityAction<string, string, string> onCompleted)
    {
        string filePath = Path.Combine(Application.streamingAssetsPath, fileName);

        filePath = Path.GetFullPath(filePath);
        if (System.IO.File.Exists(filePath))
        {
            string json_string = System.IO.File.ReadAllText(filePath);
            onCompleted?.Invoke(json_string, null, fileName);
        }
        else
        {
            onCompleted?.Invoke(null, $"File not found: {filePath}", fileName);
        }


        yield return null;
    }


    /// <summary>
    /// fileType is a Directory.GetFiles search pattern such as "*.bin". Returns the bytes of the
    /// first listed file that reads back non-null, or null when the folder is absent or holds no
    /// match.
    /// </summary>
    public static byte[] GetDataFileType(string path, string fileType)
    {
        var folder = GetPath(path);
        if (Directory.Exists(folder))
        {
            string[] files = Directory.GetFiles(folder, fileType);
            foreach (string file in files)
            {
                var bytes = readByteFromFile(file);
                if (bytes != null)
                    return bytes;
            }
        }
        else
        {
            Debug.LogWarning("Folder not found: " + folder);
        }
        return null;
    }

    /// <summary>
    /// Returns the full path of the first matching file, or null. The loop returns on its first
    /// pass, so the choice follows the order in which Directory.GetFiles lists the files.
    /// </summary>
    public static string GetPathFileType(string path, string fileType)
    {
        var folder = GetPath(path);
        if (Directory.Exists(folder))
        {
            string[] files = Directory.GetFiles(folder, fileType);
            foreach (string file in files)
            {
                return file;
            }
        }
        else
        {
            Debug.LogWarning("Folder not found: " + folder);
        }
        return null;
    }


}
