/*
 * Brings the local patch files and their version records up to date at startup. Start loads the
 * firmware and DB version JSON from local storage. When either is missing, it first seeds both
 * files and the patch4 folder from StreamingAssets by copying a bundled zip and unpacking it.
 * DownloadJson then fetches the remote DB and firmware version JSON and downloads, through
 * DownloadFile, each file whose version is higher or whose URL changed. It records the results in
 * ModelManager, and every way it ends sets IsNetwork (true only after full success) and calls
 * UIManager.Instance.InitUsb().
 */
using System.Collections;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

public class VersionDownloader : MonoBehaviour
{
    const string FW_VER_FILE_NAME = "fw_info4.json";
    const string DB_VER_FILE_NAME = "db_info4.json";
    public const string PATCH_FOLDER_NAME = "patch4";
    /// <summary>
    /// Both files must be non-empty to skip seeding; if only one is missing, both JSON files are
    /// copied again and the whole patch folder is rebuilt from the bundled zip.
    /// </summary>
    private IEnumerator Start()
    {
        string fwFileText = FileUtil.readStringFromFile(FW_VER_FILE_NAME);
        string dbFileText = FileUtil.readStringFromFile(DB_VER_FILE_NAME);

        if (string.IsNullOrEmpty(fwFileText) || string.IsNullOrEmpty(dbFileText))
        {
            // Each read hands its text to OnFileLoaded, which writes it under the same name in
            // local storage, so the callback below can read it back with readStringFromFile.
            yield return StartCoroutine(FileUtil.CoReadStreamingAsset(FW_VER_FILE_NAME, OnFileLoaded));
            yield return StartCoroutine(FileUtil.CoReadStreamingAsset(DB_VER_FILE_NAME, OnFileLoaded));
            // The callback fires synchronously from UnzipDownloadFile, so the version models are
            // filled before DownloadJson starts below; if the bundled zip is missing, the callback
            // is never called.
            yield return StartCoroutine(CopyBinaryFileFromStreamingAssets("patch4.zip", "temp.zip", (bool ret) =>
            {
                if (!ret)
                {
                    Debug.LogError("파일 카피 실패");
                    return;
                }
                string text = FileUtil.readStringFromFile(FW_VER_FILE_NAME);
                ModelManager.Instance.LocalVersion.Set(JsonUtility.FromJson<Root>(text));
                if(ModelManager.Instance.DeviceType.Get().name == "common")
                {
                    ModelManager.Instance.DeviceType.Set(ModelManager.Instance.DeviceType.Get());
                }
                string DB_text = FileUtil.readStringFromFile(DB_VER_FILE_NAME);
                ModelManager.Instance.LocalVersionInfoDB.Set(JsonUtility.FromJson<VersionInfo>(DB_text));

            }));
            // This is not awaited: Start finishes while the online check keeps running on its own.
            StartCoroutine(DownloadJson());
            yield break;
        }
        // On the normal path the stored texts are parsed directly and nothing is copied from
        // StreamingAssets.
        ModelManager.Instance.LocalVersion.Set(JsonUtility.FromJson<Root>(fwFileText));
        if(ModelManager.Instance.DeviceType.Get().name == "common")
        {
            ModelManager.Instance.DeviceType.Set(ModelManager.Instance.DeviceType.Get());
        }
        ModelManager.Instance.LocalVersionInfoDB.Set(JsonUtility.FromJson<VersionInfo>(dbFileText));

        StartCoroutine(DownloadJson());

    }
    /// <summary>
    /// On error nothing is written and the failure is only logged; otherwise the text is saved
    /// locally under fileName.
    /// </summary>
    private void OnFileLoaded(string result, string error, string fileName)
    {
        if (!string.IsNullOrEmpty(error))
        {
            Debug.LogError("Load failed: " + error);
        }
        else
        {
            FileUtil.writeStringToFile(result, fileName);
            Debug.Log("Loaded content:\n" + result);
        }

    }
    /// <summary>
    /// Copies the bundled file byte for byte into local storage as target, then unpacks it through
    /// UnzipDownloadFile, which reports the result to onCompleted. UnzipDownloadFile always reads
    /// temp.zip, so target must use that name for the copy to be unpacked.
    /// </summary>
    private IEnumerator CopyBinaryFileFromStreamingAssets(
    string fileName,                   // StreamingAssets 내부 ZIP 이름
    string target,                  // 저장 경로 파일명
    UnityAction<bool> onCompleted)     // 콜백 제공
    {
        string source = System.IO.Path.Combine(Application.streamingAssetsPath, fileName);
        string destination = FileUtil.GetPath(target);
        // Android에서는 System.IO.File.Exists는 작동하지 않음! 하지만 여기선 PC 환경에서 테스트되는 걸 전제로 함
        source = System.IO.Path.GetFullPath(source);
        // A missing source ends the coroutine without calling onCompleted.
        if (!System.IO.File.Exists(source))
        {
            Debug.LogError("원본 파일이 존재하지 않습니다: " + source);
            yield break;
        }
        // 파일 전체 바이너리 읽기
        byte[] data = System.IO.File.ReadAllBytes(source);


        // 바이너리 그대로 저장
        System.IO.File.WriteAllBytes(destination, data);
        Debug.Log("파일 복사 완료: " + destination);
        UnzipDownloadFile(onCompleted);
        yield break;
        
    }

    /// <summary>
    /// The DB check runs first, and the firmware check is reached only if that part succeeds.
    /// IsPatchOk is shared by both parts and is turned false only by a DownloadFile failure
    /// callback.
    /// </summary>
    private System.Collections.IEnumerator DownloadJson()
    {
        bool IsPatchOk = true;
        {
            //db json file parsing, patch info
            using UnityWebRequest request = UnityWebRequest.Get("https://patch-storage.example/7000i/info/db_info.json");
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("dbJSON 다운로드 실패: " + request.error);
                ModelManager.Instance.IsNetwork.Set(false);
                UIManager.Instance.InitUsb();
                yield break;
            }

            string jsonText = request.downloadHandler.text;
            Debug.Log("받은db JSON: " + jsonText);
            VersionInfo webVersionInfoDB = JsonUtility.FromJson<VersionInfo>(jsonText);
            VersionInfo localVersionInfoDB = ModelManager.Instance.LocalVersionInfoDB.Get();
            // An update is needed when the remote number is higher or the URL changed. For
            // example, local 1.0.5 gives 10005 and remote 1.1.0 gives 10100, so the DB is
            // downloaded, while a lower remote version with the same URL keeps the local file.
            bool IsUpdateNeedDB = VersionInfo.GetVersion(webVersionInfoDB.current_version) > VersionInfo.GetVersion(localVersionInfoDB.current_version) || webVersionInfoDB.file_url != localVersionInfoDB.file_url; // 버전 비교
                                                                                                                                                                         //db
            if (IsUpdateNeedDB)
            {
                Debug.Log("새로운 버전이 있습니다. 업데이트 필요.");
                // The file goes into patch4/db and replaces any existing *.db files there.
                yield return StartCoroutine(DownloadFile(webVersionInfoDB.file_url, webVersionInfoDB.file_name, "db", "*.db", (bool ret) =>
                {
                    if (!ret)
                    {
                        IsPatchOk = false;
                        return;
                    }
                }));
            }
            if (IsPatchOk)
            {
                // The web record is stored in the model even when nothing was downloaded, but the
                // local JSON file is rewritten only after an actual update.
                ModelManager.Instance.LocalVersionInfoDB.Set(webVersionInfoDB);
                if (IsUpdateNeedDB)
                {
                    FileUtil.writeStringToFile(jsonText, DB_VER_FILE_NAME);
                }
            }
            else
            {
                ModelManager.Instance.IsNetwork.Set(false);
                Debug.LogError("파일 다운로드 실패");
                UIManager.Instance.InitUsb();
                yield break;
            }

        }
        {
            //fw json file parsing, patch info
            using UnityWebRequest request = UnityWebRequest.Get("https://patch-storage.example/7000i/info/fw_info.json");
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("JSON 다운로드 실패: " + request.error);
                ModelManager.Instance.IsNetwork.Set(false);
                UIManager.Instance.InitUsb();
                yield break;
            }

            string jsonText = request.downloadHandler.text;
            Debug.Log("받은 JSON: " + jsonText);
            Root webVersion = JsonUtility.FromJson<Root>(jsonText);
            Root localVersion = ModelManager.Instance.LocalVersion.Get();

            // Only files listed remotely are checked, so local entries absent from the remote list
            // are left alone. The loop continues after a failed download, and the overall result
            // is judged once after it.
            for (int i = 0; i < webVersion.files.Count; i++)
            {

                VersionInfo webFile = webVersion.files[i];
                // The match uses both type and name; no match means the file is new and is always
                // downloaded.
                VersionInfo localFile = localVersion.files.Find(f => f.type == webFile.type && f.name == webFile.name);
                if (localFile == null || VersionInfo.GetVersion(webFile.current_version) > VersionInfo.GetVersion(localFile.current_version) || webFile.file_url != localFile.file_url) // 버전 비교
                {
                    Debug.Log("새로운 버전이 있습니다. 업데이트 필요. type: " + webFile.type);
                    // Each file gets its own folder named type_name, so type firmware and name
                    // common give patch4/firmware_common, and every file already in it is
                    // replaced.
                    yield return StartCoroutine(DownloadFile(webFile.file_url, webFile.file_name, webFile.type + "_" + webFile.name, "*.*", (bool ret) =>
                    {
                        if (!ret)
                        {
                            IsPatchOk = false;
                            return;
                        }
                    }));
                }
            }

            if (IsPatchOk)
            {
                ModelManager.Instance.IsNetwork.Set(true);
                // The whole remote list becomes the local record and is saved, so the next start
                // compares against it.
                ModelManager.Instance.LocalVersion.Set(webVersion);
                FileUtil.writeStringToFile(jsonText, FW_VER_FILE_NAME);
                UIManager.Instance.InitUsb();
            }
            else
            {
                ModelManager.Instance.IsNetwork.Set(false);
                Debug.LogError("파일 다운로드 실패");
                UIManager.Instance.InitUsb();
                yield break;
            }
        }

    }

    /// <summary>
    /// Downloads fileUrl into patch4/path/targetFile, creating the folder first, and publishes
    /// progress to ModelManager each frame while waiting: a downloadProgress of 0.42 becomes 420 of
    /// 1000. Only failure is reported through onCompleted.
    /// </summary>
    private IEnumerator DownloadFile(string fileUrl, string targetFile, string path, string ext, UnityAction<bool> onCompleted)
    {
        string fullPath = FileUtil.GetPath($"{PATCH_FOLDER_NAME}/" + path);
        if (!Directory.Exists(fullPath))
        {
            Directory.CreateDirectory(fullPath);
        }

        using (UnityWebRequest www = UnityWebRequest.Get(fileUrl))
        {
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SendWebRequest(); // don’t use `yield return www.SendWebRequest();` inside try

            while (!www.isDone)
            {
                ModelManager.Instance.ProgressData.Set(new ProgressData()
                {
                    Progress = (int)(www.downloadProgress * 1000),
                    TotalProgress = 1000,
                    PatchData = "Version Checking"

                });

                yield return null; // wait for next frame
            }

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("ZIP 다운로드 실패: " + www.error);
                onCompleted(false);
                yield break;
            }

            // Old files matching ext are deleted only after the download succeeded, so a failed
            // request keeps the previous version on disk.
            string[] files = Directory.GetFiles(fullPath, ext);
            foreach (var file in files)
            {
                File.Delete(file);
                Debug.Log("Deleted: " + file);
            }

            FileUtil.WriteAllBytes(www.downloadHandler.data, $"{PATCH_FOLDER_NAME}/" + path + "/" + targetFile);

        }
    }

    /// <summary>
    /// Rebuilds patch4 from temp.zip. The folder is deleted and recreated first because the
    /// two-argument ExtractToDirectory throws when a target file already exists. temp.zip is
    /// deleted whether extraction succeeds or not, and the result goes to onCompleted.
    /// </summary>
    private void UnzipDownloadFile(UnityAction<bool> onCompleted)
    {
        string extractPath = FileUtil.GetPath($"{PATCH_FOLDER_NAME}");
        Debug.Log("ZIP path: " + extractPath);
        if (Directory.Exists(extractPath))
        {
            Directory.Delete(extractPath, true);
        }
        Directory.CreateDirectory(extractPath);
        try
        {
            ZipFile.ExtractToDirectory(FileUtil.GetPath("temp.zip"), extractPath);
            Debug.Log("압축 해제 완료: " + extractPath);
        }
        catch (System.Exception ex)
        {
            Debug.LogError("압축 해제 실패: " + ex.Message);
            if (File.Exists(FileUtil.GetPath("temp.zip")))
            {
                File.Delete(FileUtil.GetPath("temp.zip"));
            }
            onCompleted(false);
            return;
        }
        if (File.Exists(FileUtil.GetPath("temp.zip")))
        {
            File.Delete(FileUtil.GetPath("temp.zip"));
        }
        onCompleted(true);
    }
}
