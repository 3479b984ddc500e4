using System;
using System.IO.Ports;
using System.Threading.Tasks;
using TMPro;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UI;

public class UIManager : Singleton<UIManager>
{
    public Image targetImage1;
    public Image targetImage2;
    public Image targetImage3;

    [SerializeField] TextMeshProUGUI FirmwareVerText;
    [SerializeField] TextMeshProUGUI IMGVerText;
    [SerializeField] TextMeshProUGUI CourseVerText;

    [SerializeField] GameObject UpdateButton;
    [SerializeField] GameObject ReUpdateButton;
    [SerializeField] GameObject DisUpdateButton;
    [SerializeField] GameObject StopButton;
    [SerializeField] GameObject FinishButton;
    [SerializeField] GameObject FinishCenterButton;

    [SerializeField] Image ProgressBar;
    [SerializeField] TextMeshProUGUI InfoText;

    bool IsLocalVersionUpdate = false;
    bool IsDeviceVersionUpdate = false;
    bool IsLocalVersionInfoDBUpdate = false;
    bool IsDeviceVersionInfoDBUpdate = false;
    bool IsNetworkUpdate = false;

    bool IsFWUpdateRequired;
    bool IsIMGUpdateRequired;
    bool IsDBUpdateRequired;

    bool IsRunUpdate = false;

    Coroutine CoCheckUSBLoop;
    System.Threading.CancellationTokenSource cts;

    [SerializeField] GameObject Top;

    Coroutine coroutine;

    void Awake()
    {
        Application.runInBackground = true;

        this.AddComponent<VersionDownloader>();

        Top.SetActive(false);
    }

    private void OnEnable()
    {
        ModelManager.Instance.DeviceType.UpdateAction += UpdateDeviceType;
        ModelManager.Instance.DeviceVersionInfoFirmware.UpdateAction += OnDeviceVersionUpdate;
        ModelManager.Instance.LocalVersion.UpdateAction += OnLocalVersionUpdate;
        ModelManager.Instance.IsNetwork.UpdateAction += OnNetworkUpdate;
        ModelManager.Instance.ProgressData.UpdateAction += OnProgressUpdate;
    }

    private void OnDisable()
    {

        ModelManager.Instance.DeviceType.UpdateAction -= UpdateDeviceType;
        ModelManager.Instance.DeviceVersionInfoFirmware.UpdateAction -= OnDeviceVersionUpdate;
        ModelManager.Instance.LocalVersion.UpdateAction -= OnLocalVersionUpdate;
        ModelManager.Instance.IsNetwork.UpdateAction -= OnNetworkUpdate;
        ModelManager.Instance.ProgressData.UpdateAction -= OnProgressUpdate;
    }


    void LoadAndApply(string path)
    {
        try
        {

            byte[] fileData = System.IO.File.ReadAllBytes(path);

            if (fileData == null || fileData.Length == 0)
            {
                Debug.LogError("Failed to load image from path: " + path);
                return;
            }

            Texture2D tex = new Texture2D(2, 2); // 크기는 로드되면서 자동 조정됨
            tex.LoadImage(fileData);

            // Sprite로 변환
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));

            // Unity UI Image에 적용
            targetImage1.sprite = sprite;
            targetImage1.SetNativeSize(); // 이미지 원본 크기에 맞춤 (선택)

            targetImage2.sprite = sprite;
            targetImage2.SetNativeSize(); // 이미지 원본 크기에 맞춤 (선택)

            targetImage3.sprite = sprite;
            targetImage3.SetNativeSize(); // 이미지 원본 크기에 맞춤 (선택)

        }
        catch (System.Exception ex)
        {
            UnityEngine.Debug.LogError("LoadAndApply error: " + ex.Message);
        }
    }

    void UpdateDeviceTypeName(string name)
    {
        VersionInfo info = ModelManager.Instance.LocalVersion.Get().files.Find(x => x.type == "icon" && x.name == name);
        var iconPath = FileUtil.GetPath("patch4/icon_" + name + "/" + info.file_name);
        LoadAndApply(iconPath);
    }

    void UpdateDeviceType(ModelManager.DEVICE_TYPE deviceType)
    {
        Debug.Log("DeviceType UpdateAction: " + deviceType.name);
        UpdateDeviceTypeName(deviceType.name);
    }

    void Init()
    {
        SerialPortManager.defaultPortName = "";

        FirmwareVerText.text = "Firmware Ver -";
        IMGVerText.text = "IMG Ver -";
        CourseVerText.text = "Course Ver -";

        IsDeviceVersionUpdate = false;

        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton3 true");
        DisUpdateButton.SetActive(true);
        StopButton.SetActive(false);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(false);



#if !UNITY_EDITOR
        if(Application.internetReachability == NetworkReachability.NotReachable)
        {
            Debug.Log("인터넷 연결 안됨");
            ModelManager.Instance.IsNetwork.Set(false);
            return;
        }
        else
        {
            Debug.Log("인터넷 연결됨");
        }
#endif
    }


    public void InitUsb()
    {
        cts = new System.Threading.CancellationTokenSource();

        Task.Run(() =>
        {
            var CheckList = SerialPortManager.GetAvailablePorts(cts.Token);

            

            if(CheckList.Count > 0)
            {

                SerialPortManager.defaultPortName = CheckList[0];
                
            }
            ModelManager.Instance.Enqueue(() =>
            {
                StopCoroutine(coroutine);
                CoCheckUSBLoop = StartCoroutine(CoCheckUSBLoopFunc());
            });
        });

        coroutine = StartCoroutine(CoTimer());
    }

    void InitUI()
    {
        SerialPortManager.defaultPortName = "";

        FirmwareVerText.text = "Firmware Ver -";
        IMGVerText.text = "IMG Ver -";
        CourseVerText.text = "Course Ver -";

        IsDeviceVersionUpdate = false;

        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton2 true");
        DisUpdateButton.SetActive(true);
        StopButton.SetActive(false);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(false);

    }

    void InitAll()
    {
        InitUI();
        InitUsb();
    }

    System.Collections.IEnumerator CoCheckUSBLoopFunc()
    {
        while (SerialPortManager.defaultPortName != "")
        {
            bool Found = false;

            string[] ports = SerialPort.GetPortNames();
            foreach (string port in ports)
            {
                if (SerialPortManager.defaultPortName == port)
                {
                    Found = true;
                }
            }

            if (!Found)
            {
                Debug.Log("USB Port not found, retrying...");
                InitAll();
                InfoText.text = "<b>Connect your device with a USB-C Cable</b>";
                yield break;
            }
            yield return new WaitForSeconds(1);
        }

        Debug.Log("CoCheckUSBLoopFunc end");
    }

    void Start()
    {
        Init();
        InfoText.text = "Version Checking...";
    }

    System.Collections.IEnumerator CoTimer()
    {
        while (true)
        {
            float ElapsedTime = 0, TotalTime = 5 * 60;

            while (ElapsedTime < TotalTime)
            {
                ElapsedTime += Time.deltaTime;
                yield return null;
            }
        }
    }

    protected override void OnApplicationQuit()
    {
        Debug.Log("OnApplicationQuit");
        cts?.Cancel();
    }

    void OnProgressUpdate(ProgressData progress)
    {
        if (progress.PatchData == "Stop")
        {
            Debug.Log("DisUpdateButton1 false");

            UpdateButton.SetActive(false);
            ReUpdateButton.SetActive(false);
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(false);
            FinishCenterButton.SetActive(true);

            ProgressBar.fillAmount = 0;
            InfoText.text = "Update Error / Try Again";
            return;

        }
        else if (progress.PatchData == "Error")
        {

            UpdateButton.SetActive(false);
            ReUpdateButton.SetActive(false);
            Debug.Log("DisUpdateButton2 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(false);
            FinishCenterButton.SetActive(true);

            ProgressBar.fillAmount = 0;
            InfoText.text = "Update Error / Try Again";
            return;
        }
        else if (progress.PatchData == "")
        {
            UpdateButton.SetActive(false);
            ReUpdateButton.SetActive(true);
            Debug.Log("DisUpdateButton3 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(true);
            FinishCenterButton.SetActive(false);

            ProgressBar.fillAmount = 1f;
            InfoText.text = "<b>Update completed. You may now safely unplug your device</b>";
            return;
        }
        else if (progress.PatchData == "Version Checking")
        {
            UpdateButton.SetActive(false);
            ReUpdateButton.SetActive(false);
            Debug.Log("DisUpdateButton4 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(false);
            FinishCenterButton.SetActive(false);
            InfoText.text = $"<b>CHECKING VERSION NUMBER</b> <color=#FFC000>({100L * progress.Progress / progress.TotalProgress}%)</color>";
            ProgressBar.fillAmount = 0;
            return;
        }
        else if (progress.PatchData == "Course DB" || progress.PatchData == "IMG")
        {
            float p = 1000L * progress.Progress / progress.TotalProgress / 10f;
            string t = string.Format("{0:F1}", p);
            InfoText.text = $"{progress.PatchData} Updating <color=#FFC000>({t}%)</color>\n<color=red>(Caution) Do not remove USB cord until update has finished.</color>";
        }
        else
        {
            InfoText.text = $"{progress.PatchData} Updating <color=#FFC000>({100L * progress.Progress / progress.TotalProgress}%)</color>\n<color=red>(Caution) Do not remove USB cord until update has finished.</color>";
        }


        ProgressBar.fillAmount = (float)progress.Progress / progress.TotalProgress;
    }

    void OnLocalVersionUpdate(Root LocalVersion)
    {
        Debug.Log("OnLocalVersionUpdate");
        IsLocalVersionUpdate = true;

        if (IsLocalVersionUpdate && IsDeviceVersionUpdate && IsNetworkUpdate)
        {
            UpdateUI();
        }
    }

    void OnDeviceVersionUpdate(VersionInfo DeviceVersion) 
    {
        Debug.Log("OnDeviceVersionUpdate");
        IsDeviceVersionUpdate = true;
        if (IsLocalVersionUpdate && IsDeviceVersionUpdate && IsNetworkUpdate)
        {
            UpdateUI();
        }
    }

    void UpdateUI()
    {
        var LocalVersion = ModelManager.Instance.LocalVersion.Get();
        var LocalDBVersion = ModelManager.Instance.LocalVersionInfoDB.Get();
        var DeviceDBVersion = ModelManager.Instance.DeviceVersionInfoDB.Get();
        var DeviceFirmwareVersion = ModelManager.Instance.DeviceVersionInfoFirmware.Get();
        var DeviceIMGVersion = ModelManager.Instance.DeviceVersionInfoImage.Get();



        bool result = false;

        if (VersionInfo.GetVersion(DeviceFirmwareVersion.current_version) < VersionInfo.GetVersion(LocalVersion.firmwareDevice.current_version))
        {
            result = true;
            IsFWUpdateRequired = true;
            FirmwareVerText.text = "Firmware Ver <color=red>" + DeviceFirmwareVersion.current_version + "</color> / Update required (<color=#00B050>" + LocalVersion.firmwareDevice.current_version + "</color>) ";
        }
        else
        {
            FirmwareVerText.text = "Firmware Ver " + DeviceFirmwareVersion.current_version + " / latest version (" + LocalVersion.firmwareDevice.current_version + ")";
        }

        if (VersionInfo.GetVersion(DeviceIMGVersion.current_version) < VersionInfo.GetVersion(LocalVersion.imageDevice.current_version))
        {
            result = true;
            IsIMGUpdateRequired = true;
            IMGVerText.text = "IMG Ver <color=red>" + DeviceIMGVersion.current_version + "</color> / Update required (<color=#00B050>" + LocalVersion.imageDevice.current_version + "</color>) ";
        }
        else
        {
            IMGVerText.text = "IMG Ver " + DeviceIMGVersion.current_version + " / latest version (" + LocalVersion.imageDevice.current_version + ")";
        }

        if (VersionInfo.GetVersion(DeviceDBVersion.current_version) < VersionInfo.GetVersion(LocalDBVersion.current_version))
        {
            result = true;
            IsDBUpdateRequired = true;
            CourseVerText.text = "Course DB <color=red>" + DeviceDBVersion.current_version + "</color> / Update required (<color=#00B050>" + LocalDBVersion.current_version + "</color>) ";
        }
        else
        {
            CourseVerText.text = "Course DB " + DeviceDBVersion.current_version + " / latest version (" + LocalDBVersion.current_version + ")";
        }

        if (result)
        {
            UpdateButton.SetActive(true);
            ReUpdateButton.SetActive(false);
            Debug.Log("DisUpdateButton5 false");
            DisUpdateButton.SetActive(false);
            StopButton.SetActive(false);
            FinishButton.SetActive(false);
            FinishCenterButton.SetActive(false);

            if (IsRunUpdate)
            {
                InfoText.text = "Update Error / Try Again";
            }
            else
            {
                InfoText.text = "Update required";
            }
        }
        else
        {
            if (IsRunUpdate)
            {
                UpdateButton.SetActive(false);
                ReUpdateButton.SetActive(true);
                Debug.Log("DisUpdateButton6 false");
                DisUpdateButton.SetActive(false);
                StopButton.SetActive(false);
                FinishButton.SetActive(true);
                FinishCenterButton.SetActive(false);
                InfoText.text = "<b>Update completed. You may now safely unplug your device</b>";
            }
            else
            {
                UpdateButton.SetActive(false);
                ReUpdateButton.SetActive(true);
                Debug.Log("DisUpdateButton1 true");
                DisUpdateButton.SetActive(false);
                StopButton.SetActive(false);
                FinishButton.SetActive(true);
                FinishCenterButton.SetActive(false);
                InfoText.text = "Your device is on the latest version.";
            }

        }

        if (!ModelManager.Instance.IsNetwork.Get())
        {
            InfoText.text = "<color=red>Error : Check your network</color>";
        }
    }

    void OnNetworkUpdate(bool IsNetwork)
    {
        Debug.Log("OnLocalVersionUpdate");
        IsNetworkUpdate = true;

        if (IsLocalVersionUpdate && IsDeviceVersionUpdate && IsNetworkUpdate)
        {
            UpdateUI();
        }

        if (IsNetwork == false)
        {
            InfoText.text = "<color=#FFC000>Network not found / Please connect to the network and use it.</color>";
        }
        else
        {
            InfoText.text = "<b>Connect your device with a USB-C Cable</b>";
        }
    }

    void Update()
    {

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Application.Quit();
        }
    }


    public void OnClickQuit()
    {
        Application.Quit();
    }

    public void OnClickStop()
    {
        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton7 false");
        DisUpdateButton.SetActive(false);
        StopButton.SetActive(false);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(true);
        YModemSender.IsStop = true;
        ProgressBar.fillAmount = 0;
    }

    public void OnClickUpdate()
    {
        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton8 false");
        DisUpdateButton.SetActive(false);
        StopButton.SetActive(true);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(false);

        if (CoCheckUSBLoop != null)
        {
            StopCoroutine(CoCheckUSBLoop);
            CoCheckUSBLoop = null;
        }

        StartCoroutine(CoUpdate(IsFWUpdateRequired, IsIMGUpdateRequired, IsDBUpdateRequired));
    }

    public void OnClickReUpdate()
    {
        UpdateButton.SetActive(false);
        ReUpdateButton.SetActive(false);
        Debug.Log("DisUpdateButton8 false");
        DisUpdateButton.SetActive(false);
        StopButton.SetActive(true);
        FinishButton.SetActive(false);
        FinishCenterButton.SetActive(false);

        if (CoCheckUSBLoop != null)
        {
            StopCoroutine(CoCheckUSBLoop);
            CoCheckUSBLoop = null;
        }

        StartCoroutine(CoUpdate(true, true, true));
    }

    System.Collections.IEnumerator CoUpdate(bool IsFWUpdateRequired, bool IsIMGUpdateRequired, bool IsDBUpdateRequired)
    {
        // Task로 감싸서 비동기 시작
        Task<bool> task = Task.Run(() =>
        {
            if (true == IsDBUpdateRequired)
            {
                Debug.Log("2");
                string filepath = FileUtil.GetPathFileType("patch4/db", "*.db");

                // YMODEM으로 전송

                // SerialPort 준비
                var serial = new SerialPortManager();
                serial.Open(portName: SerialPortManager.defaultPortName, baudRate: 921600);

                Task.Delay(1000).Wait();
                byte[] data = System.Text.Encoding.UTF8.GetBytes("###3");
                serial.Write(data, 0, data.Length);

                Task.Delay(1000).Wait();
                var ymodem = new YModemSender(serial, "Course DB");
                try
                {
                    if (ymodem.Send(filepath) == false)
                    {
                        Debug.Log("error");
                        return false;
                    }
                }
                finally
                {
                    // 시리얼 포트 닫기
                    serial.Close();
                }
            }

            if (YModemSender.IsStop)
            {
                return false;
            }

            if (true == IsIMGUpdateRequired)
            {
                Debug.Log("5");
                var DeviceType = ModelManager.Instance.DeviceType.Get();
                string filepath = FileUtil.GetPathFileType("patch4/image_" + DeviceType.name, "*.img");

                // YMODEM으로 전송

                // SerialPort 준비
                var serial = new SerialPortManager();
                serial.Open(portName: SerialPortManager.defaultPortName, baudRate: 921600);

                Task.Delay(1000).Wait();
                byte[] data = System.Text.Encoding.UTF8.GetBytes("###2");
                serial.Write(data, 0, data.Length);

                Task.Delay(1000).Wait();
                var ymodem = new YModemSender(serial, "IMG");
                try
                {
                    if (ymodem.Send(filepath) == false)
                    {
                        Debug.Log("error");
                        return false;
                    }
                }
                finally
                {
                    // 시리얼 포트 닫기
                    serial.Close();
                }
            }

            if (YModemSender.IsStop)
            {
                return false;
            }

            if (IsFWUpdateRequired)
            {
                Debug.Log("6");
                var DeviceType = ModelManager.Instance.DeviceType.Get();
                string filepath = FileUtil.GetPathFileType("patch4/firmware_" + DeviceType.name, "*.fw");

                // YMODEM으로 전송

                // SerialPort 준비
                var serial = new SerialPortManager();
                serial.Open(portName: SerialPortManager.defaultPortName, baudRate: 921600);

                byte[] data = System.Text.Encoding.UTF8.GetBytes("###1");
                Task.Delay(1000).Wait();
                serial.Write(data, 0, data.Length);

                Task.Delay(1000).Wait();
                var ymodem = new YModemSender(serial, "Firmware");
                try
                {
                    if (ymodem.Send(filepath) == false)
                    {
                        Debug.Log("error");
                        return false;
                    }
                }
                finally
                {
                    // 시리얼 포트 닫기
                    serial.Close();
                }
            }

            if (YModemSender.IsStop)
            {
                return false;
            }

            Task.Delay(5 * 1000).Wait();
            return true;
        }
        );

        yield return new WaitUntil(() => task.IsCompleted);

        if (task.IsFaulted || (!task.Result && !YModemSender.IsStop))
        {
            if (!task.IsFaulted)
            {
                Debug.LogError(task.Result);
            }
            Debug.LogError(task.Exception);
            ModelManager.Instance.ProgressData.Set(new ProgressData { Progress = 0, TotalProgress = 0, PatchData = "Error" });
        }
        else
        {
            Debug.Log($"Task 결과: {task.Result}");
            if (YModemSender.IsStop)
            {
                ModelManager.Instance.ProgressData.Set(new ProgressData { Progress = 0, TotalProgress = 0, PatchData = "Stop" });
                YModemSender.IsStop = false;
            }
            else
            {
                ModelManager.Instance.ProgressData.Set(new ProgressData { Progress = 0, TotalProgress = 0, PatchData = "" });
                IsRunUpdate = true;
                InitAll();
            }

        }
    }
}
