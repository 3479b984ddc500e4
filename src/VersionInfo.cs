/*
 * Defines the version JSON shapes read by JsonUtility, a number conversion used to compare
 * versions, and lookups of the image and firmware entries for the current device type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class VersionInfo
{
    public string type = "";
    public string name = "";
    public string desc = "";
    public string current_version = "";
    public string last_updated = "";
    public string file_name = "";
    public string file_url = "";
    /// <summary>
    /// Each dot part is weighted by 100 per position from the right, so 1.2.3 gives 1*10000 + 2*100
    /// + 3 = 10203, and ordering holds only while every part is below 100. Empty or null gives 0,
    /// and a non-numeric part makes long.Parse throw.
    /// </summary>
    public static long GetVersion(string ver)
    {
        if (string.IsNullOrEmpty(ver)) return 0L;
        string[] vers = ver.Split('.');
        long retver = 0L;
        for (int i = 0; i < vers.Length; i++)
        {
            if (vers[i] == "0")
                continue;
            retver = retver + (long.Parse(vers[i]) * (long)Mathf.Pow(100f, vers.Length - i - 1));
        }
        return retver;
    }
}

[Serializable]
public class Root
{
    public List<VersionInfo> files = new();
    /// <summary>
    /// Returns the first image entry whose name equals the current device type name, or null if
    /// none does.
    /// </summary>
    public VersionInfo imageDevice
    {
        get
        {
            string devicename = ModelManager.Instance.DeviceType.Get().name;
            return files.Find(f => f.type == "image" && f.name == devicename);
        }
    }
    public VersionInfo firmwareDevice
    {
        get
        {
            string devicename = ModelManager.Instance.DeviceType.Get().name;
            return files.Find(f => f.type == "firmware" && f.name == devicename);
        }
    }
    
}
