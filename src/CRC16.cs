/// 입력된 패킷의 CRC16을 계산한다.
public static class CRC16
{
    // 한 바이트를 처리
    public static ushort Update(ushort crcIn, byte byteIn)
    {
        uint crc = crcIn;
        uint inn = (uint)(byteIn | 0x100);
        do
        {
            crc <<= 1;
            inn <<= 1;
            if ((inn & 0x100) != 0) crc++;
            if ((crc & 0x10000) != 0) crc ^= 0x1021;
        } while ((inn & 0x10000) == 0);

        return (ushort)(crc & 0xFFFF);
    }

    // 데이터 전체에 대한 CRC 계산
    public static ushort Compute(byte[] data, int offset, int length)
    {
        ushort crc = 0;
        for (int i = 0; i < length; i++)
        {
            crc = Update(crc, data[offset + i]);
        }
        // 두 개의 padding 바이트 처리
        crc = Update(crc, 0);
        crc = Update(crc, 0);
        return crc;
    }

}
