/*
 * Offers static helpers: one strips folders and extension from a path, the other collects firmware
 * and image version entries from a JSON object.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;


public class StringUtil
{
    public static string GetFileNameWithoutExtension(string path)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;

        int lastSeparatorIndex = path.LastIndexOfAny(new char[] { '/', '\\' });
        int lastDotIndex = path.LastIndexOf('.');

        // Only a dot after the last separator marks an extension, so "a.b/c" yields "c" while
        // "dir/file.txt" yields "file".
        if (lastDotIndex > lastSeparatorIndex)
            return path.Substring(lastSeparatorIndex + 1, lastDotIndex - lastSeparatorIndex - 1);

        return path.Substring(lastSeparatorIndex + 1);
    }

    public static Dictionary<string, VersionInfo> ConvertVersion(JObject root)
    {
        var result = new Dictionary<string, VersionInfo>();

        foreach (var prop in root.Properties())
        {
            string key = prop.Name;

            // Matching is case-sensitive, and other keys are skipped.
            if (key.StartsWith("firmware") || key.StartsWith("image"))
            {
                // 각 키 값 객체 매핑
                VersionInfo info = prop.Value.ToObject<VersionInfo>();
                result[key] = info;
            }
        }
        return result;
    }
}
