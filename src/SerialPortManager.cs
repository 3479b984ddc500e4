/*
 * Opens a serial connection at 921600 baud, 8N1, with 500 ms read and write timeouts, and exposes
 * raw byte writes and single-byte reads for the transfer code built on it. Port stays null until
 * Open succeeds, so Write needs a prior Open, while ReadByte turns the resulting exception into
 * -1. A static scan probes each port name with "###9" and keeps rescanning until a port answers
 * with more than 32 bytes or the token is cancelled. That answer is matched against the firmware
 * entries of ModelManager's local version list to set the device type, and bracketed fields become
 * firmware, image and DB version records.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using UnityEngine;

public class SerialPortManager
{
    public static string defaultPortName = "";

    public SerialPort Port { get; private set; }

    /// <summary>
    /// Logs the failure and returns false instead of throwing when the port cannot be created or
    /// opened.
    /// </summary>
    public bool Open(string portName, int baudRate = 921600)
    {
        try
        {
            Port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            Port.ReadTimeout = 500;
            Port.WriteTimeout = 500;
            Port.Open();
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError("Serial port open error: " + e.Message);
            return false;
        }
    }

    public void Close()
    {
        if (Port != null && Port.IsOpen)
        {
            Port.Close();
        }
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        Port.Write(buffer, offset, count);
    }

    /// <summary>
    /// Blocks up to ReadTimeout (500 ms). A timeout or any other exception comes back as -1, which
    /// never equals a protocol byte that YModemSender.WaitReceiver waits for.
    /// </summary>
    public int ReadByte()
    {
        try
        {
            return Port.ReadByte();
        }
        catch
        {
            return -1;
        }
    }
    /// <summary>
    /// Loops until at least one port is found, so with no responding device it keeps rescanning
    /// until the token is cancelled. Cancellation is checked before each pass, before each port,
    /// after opening and after every read. On return the list holds zero or one name.
    /// </summary>
    public static List<string> GetAvailablePorts(CancellationToken token)
    {
        List<string> availablePorts = new List<string>();
        while (availablePorts.Count == 0)
        {

            if (token.IsCancellationRequested)
            {
                Debug.Log("Port check cancelled.");
                return availablePorts;
            }
            foreach (string portName in SerialPort.GetPortNames())
            {

                if (token.IsCancellationRequested)
                {
                    Debug.Log("Port check cancelled.");
                    return availablePorts;
                }

                try
                {
                    // Each candidate is opened with the same settings Open uses, and the using
                    // block disposes it even when a read throws.
                    using (SerialPort port = new SerialPort(portName, 921600, Parity.None, 8, StopBits.One))
                    { // 매우 중요
                        port.ReadTimeout = 500;
                        port.WriteTimeout = 500;
                        port.Open();
                        

                        if (port.IsOpen)
                        {
                            if (token.IsCancellationRequested)
                            {
                                Debug.Log("Port check cancelled.");
                                port.Close();
                                return availablePorts;
                            }
                            Debug.Log($"Checking port: {portName}");
                            byte[] cmd = System.Text.Encoding.UTF8.GetBytes("###9");
                            port.Write(cmd, 0, cmd.Length);

                            // Short pause so the device can start answering before the first read.
                            Thread.Sleep(10); // 모뎀 응답 대기
                            byte[] buffer = new byte[64];
                            int totalRead = 0;
                            string responseText="";
                            int iTimeout = 0;
                            // Accumulates the reply in the 64-byte buffer. Each Read asks only for
                            // the remaining space, so totalRead never exceeds 64. A Read that hits
                            // the 500 ms timeout throws, and the outer catch swallows it, so the
                            // scan moves on to the next port.
                            for (iTimeout = 0; iTimeout < 1000; iTimeout++)
                            {
                                int bytesRead = port.Read(buffer, totalRead, buffer.Length - totalRead);
                                totalRead += bytesRead;

                                if (token.IsCancellationRequested)
                                {
                                    Debug.Log("Port check cancelled.");
                                    port.Close();
                                    return availablePorts;
                                }

                                // Setting iTimeout makes the loop end at its next check, after the
                                // port has been closed.
                                if (bytesRead <= 0)
                                {
                                    Debug.Log($"Port {portName} close: {bytesRead}");
                                    iTimeout = 1000;
                                    port.Close();
                                    continue;
                                }
                                else
                                {
                                    // Decodes the full 64-byte buffer, so bytes that have not been
                                    // filled yet appear as NUL characters at the end of
                                    // responseText.
                                    responseText = System.Text.Encoding.UTF8.GetString(buffer);
                                    Debug.Log($"count {bytesRead} {totalRead}name:{responseText}:");
                                    
                                    // More than 32 bytes counts as a full reply. For example,
                                    // reads of 20 and then 15 bytes give totalRead 35 and end the
                                    // loop, while smaller totals wait 10 ms and read again.
                                    if (totalRead > 32)
                                    {
                                        
                                        Debug.Log($"count {bytesRead}:{responseText.Length}");
                                        break;
                                    }
                                    else
                                    {
                                        Thread.Sleep(10);
                                    }
                                }
                            }

                            // iTimeout is exactly 1000 only when every pass finished without
                            // reaching 33 bytes, and that port is skipped.
                            if(iTimeout==1000)
                            {
                                continue;

                            }
                            Debug.LogError("Port " + portName + " is2 available. Response: [" + responseText + "]");
                            // The device lookup is handed to ModelManager.Enqueue, and the lambda
                            // captures responseText. The port is added to the list below whether
                            // or not a firmware entry later matches.
                            Singleton<ModelManager>.Instance.Enqueue(() =>
                            {
                                var files  = Singleton<ModelManager>.Instance.LocalVersion.Get().files.FindAll(f=>f.type== "firmware");
                                string firmwareName = "";

                                ModelManager.DEVICE_TYPE deviceType = new ModelManager.DEVICE_TYPE();
                                for (int iFile = 0; iFile < files.Count; iFile++)
                                {
                                    // Description matches are tried first across all firmware
                                    // entries, ignoring case. The name pass below runs only when
                                    // no description matched.
                                    if (responseText.Contains( files[iFile].desc ,System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        firmwareName = files[iFile].name;
                                        deviceType.name = files[iFile].name;
                                        deviceType.desc = files[iFile].desc;
                                        break;
                                    }
                                }
                                if (firmwareName == "")
                                {
                                    for (int iFile = 0; iFile < files.Count; iFile++)
                                    {
                                        if (responseText.Contains(files[iFile].name, System.StringComparison.OrdinalIgnoreCase))
                                        {
                                            firmwareName = files[iFile].name;
                                            deviceType.name = files[iFile].name;
                                            deviceType.desc = files[iFile].desc;
                                            break;
                                        }
                                    }
                                }
                                // With neither match, no device type or version is recorded.
                                if (firmwareName == "")
                                {
                                    return;
                                }

                                

                                Singleton<ModelManager>.Instance.DeviceType.Set(deviceType);

                                VersionInfo device_db_version_info = new VersionInfo();


                                //정규식
                                System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(responseText, @"\[(.*?)\]");

                                //String List 로 변환
                                List<string> result = new List<string>();
                                // The lazy bracket pattern takes the text inside each bracket
                                // pair, so "[1.0.2][A3][7]" yields 1.0.2, A3 and 7.
                                foreach (System.Text.RegularExpressions.Match match in matches)
                                {
                                    result.Add(match.Groups[1].Value);
                                }

                                //펌웨어 정보 회신 처리
                                if (result.Count == 3)
                                {
                                    // Exactly three fields are read in order as firmware, image
                                    // and DB versions. Any other count leaves all three version
                                    // records unchanged.
                                    var device_firmware_version_info = new VersionInfo();
                                    var device_image_version_info = new VersionInfo();

                                    device_firmware_version_info.current_version = result[0];
                                    device_image_version_info.current_version = result[1];
                                    device_db_version_info.current_version = result[2];

                                    Singleton<ModelManager>.Instance.DeviceVersionInfoImage.Set(device_image_version_info);
                                    Singleton<ModelManager>.Instance.DeviceVersionInfoDB.Set(device_db_version_info);
                                    Singleton<ModelManager>.Instance.DeviceVersionInfoFirmware.Set(device_firmware_version_info);

                                }

                            });
                            availablePorts.Add(portName);
                            port.Close();
                            // Stops at the first responding port. With one name in the list, the
                            // outer while loop ends too.
                            break;
                        }

                    }
                }
                catch
                {
                    // 예외 처리
                }

            }

        }
        Debug.Log("Port end");
        return availablePorts;


    }
}
