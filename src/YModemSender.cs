/*
 * Sends one file over a SerialPortManager using YModem with CRC. It waits for the receiver's 'C',
 * sends block 0 with the name and length, and streams 1024-byte STX blocks that each need an ACK.
 * It then runs the EOT, NAK, EOT, ACK exchange and closes the batch with an empty block 0. Every
 * wait goes through WaitReceiver, and a missed reply or a set IsStop aborts with false. Progress
 * tagged with PatchData is pushed to ModelManager after each acknowledged block.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

public class YModemSender
{
    /// <summary>
    /// Static and shared by all senders. It is checked only before each data block, so a stop takes
    /// effect after the current block's ACK wait.
    /// </summary>
    public static bool IsStop = false;
    private const byte SOH = 0x01;
    private const byte STX = 0x02;
    private const byte EOT = 0x04;
    private const byte ACK = 0x06;
    private const byte NAK = 0x15;
    private const byte C = 0x43;
    private const int PacketSize = 128;
    private const int Packet1KSize = 1024;

    private SerialPortManager serial;
    private string PatchData = "";

    public YModemSender(SerialPortManager manager, string PatchData)
    {
        serial = manager;
        this.PatchData = PatchData;
    }

    public bool Send(string filePath)
    {
        
        byte blockNumber = 0;
        byte[] data = File.ReadAllBytes(filePath);
        string fileName = Path.GetFileName(filePath);
        int fileLength = data.Length;

        // Step 1: 'C' 수신 대기
        if (!WaitReceiver(C))
        { 
            return false;
        }

        // Step 2: 파일 이름 + 길이 전송
        byte[] startBlock = new byte[PacketSize];
        // Block 0 holds the name, a NUL and the decimal length, zero-padded to 128 bytes. For
        // fw.bin of 3000 bytes it begins with fw.bin, NUL, 3000.
        string header = $"{fileName}\0{fileLength}";
        System.Text.Encoding.ASCII.GetBytes(header, 0, header.Length, startBlock, 0);
        SendPacket(SOH, blockNumber, startBlock);
        if (!WaitReceiver(ACK))
        {
            return false;
        }

        // Step 3: 파일 본문 전송
        if (!WaitReceiver(C))
        {
            return false;
        }
        int sent = 0;
        blockNumber = 1;
        while (sent < fileLength)
        {
            if (IsStop)
            {
                return false;
            }
            // 3000 bytes go out as blocks 1, 2 and 3 of 1024, 1024 and 952 bytes, and the last
            // block is padded with 72 bytes of 0x1A. blockNumber is a byte, so it wraps to 0 after
            // 255.
            int size = Math.Min(Packet1KSize, fileLength - sent);
            byte[] chunk = new byte[Packet1KSize];
            Array.Copy(data, sent, chunk, 0, size);

            // 나머지 부분을 0x1A로 채움
            for (int i = size; i < chunk.Length; i++)
                chunk[i] = 0x1A;

            SendPacket(STX, blockNumber, chunk);
            if (!WaitReceiver(ACK))
            {
                return false;
            }
            sent += size;
            blockNumber++;
            // The lambda captures the local sent, so it reports whatever value sent holds when the
            // queued action runs.
            Singleton<ModelManager>.Instance.Enqueue(() =>
            {
                ProgressData progressData = new ProgressData();
                progressData.Progress = sent;
                progressData.TotalProgress = fileLength;
                progressData.PatchData= PatchData;
                Singleton<ModelManager>.Instance.ProgressData.Set(progressData);

            });

        }

        // Step 4: EOT 전송
        serial.Write(new byte[] { EOT }, 0, 1);
        // The first EOT must draw a NAK and the repeated EOT an ACK before the receiver asks for
        // the next file with 'C'.
        if (!WaitReceiver(NAK))
        {
            return false;
        }
        serial.Write(new byte[] { EOT }, 0, 1);
        if (!WaitReceiver(ACK))
        {
            return false;
        }
        // Step 5: 'C' 수신 대기
        if (!WaitReceiver(C))
        {
            return false;
        }

        // Step 6: 빈 블록 전송 (전송 종료 알림)
        byte[] dummyBlock = new byte[PacketSize];
        SendPacket(SOH, 0, dummyBlock);
        return WaitReceiver(ACK);
    }

    private void SendPacket(byte header, byte blockNum, byte[] data)
    {
        byte[] packet = new byte[3 + data.Length + 2]; // header + blockNum + invBlockNum + data + CRC(2)
        packet[0] = header;
        packet[1] = blockNum;
        packet[2] = (byte)~blockNum;
        Array.Copy(data, 0, packet, 3, data.Length);

        // The checksum covers only the data bytes, not the header or block numbers, and is written
        // high byte first.
        ushort crc = CRC16.Compute(data, 0, data.Length);
        packet[packet.Length - 2] = (byte)(crc >> 8);
        packet[packet.Length - 1] = (byte)(crc & 0xFF);

        serial.Write(packet, 0, packet.Length);
    }

    /// <summary>
    /// Reads up to ten bytes and discards any that differ from expected. Each ReadByte blocks up to
    /// the port's read timeout (500 ms when opened through Open), followed by a 100 ms pause, so a
    /// silent receiver fails after about six seconds.
    /// </summary>
    private bool WaitReceiver(byte expected)
    {
        int maxTrial = 10;    // 재시도 횟수

        for (int trial = 0; trial < maxTrial; trial++)
        {
            int response = serial.ReadByte();
            if (response == expected)
            {
                return true;
            }

            // 재시도 전에 잠시 대기
            Task.Delay(100).Wait(); 
        }

        return false;
    }

}
