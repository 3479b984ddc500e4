/*
 * Provides the same open, write and read wrappers as SerialPortManager, but as a MonoBehaviour,
 * plus a one-pass port scan that takes no cancellation token. The scan opens each port with
 * SerialPort's default settings rather than Open's 921600 baud settings, sends the "###9" probe,
 * and polls for replies for about a second.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using UnityEngine;

public class WindowSerialPortManager : MonoBehaviour
{

    public SerialPort Port { get; private set; }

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
    /// Scans each port name once and can list several ports. A port is added whenever the ten-pass
    /// loop ends without an exception. A read that times out after 500 ms throws and skips that
    /// port without any log line.
    /// </summary>
    public static List<string> GetAvailablePorts()
    {
        List<string> availablePorts = new List<string>();

        foreach (string portName in SerialPort.GetPortNames())
        {
            Debug.Log("Checking port: " + portName);

            try
            {
                using (SerialPort port = new SerialPort(portName))
                { // 매우 중요
                    port.ReadTimeout = 500;
                    port.Open();

                    if (port.IsOpen)
                    {
                        byte[] cmd = System.Text.Encoding.UTF8.GetBytes("###9");
                        port.Write(cmd, 0, cmd.Length);

                        // Ten passes of a 100 ms sleep plus a read into a fresh 64-byte buffer
                        // give roughly one second of polling. Replies are only logged, not
                        // checked.
                        for (int iTimeout = 0; iTimeout < 10; iTimeout++)
                        {
                            Thread.Sleep(100 ); // 모뎀 응답 대기
                            byte[] buffer = new byte[64];
                            int bytesRead = port.Read(buffer, 0, buffer.Length);


                            if (bytesRead <= 0)
                            {
                                Debug.Log($"Port {portName} close: {bytesRead}");
                                // Setting iTimeout makes the loop end at its next check, after the
                                // port has been closed.
                                iTimeout = 10;
                                port.Close();
                                continue;
                            }
                            else
                            {
                                string responseText = System.Text.Encoding.UTF8.GetString(buffer);
                                    Debug.Log($"Port {portName} {bytesRead} is available. Response: {responseText}");
                            }
                        }
                        availablePorts.Add(portName);
                        port.Close();
                    }
                }
            }
            catch
            {
                // 예외 처리
            }
        }

        return availablePorts;
    }
}
