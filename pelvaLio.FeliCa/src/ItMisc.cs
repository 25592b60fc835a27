/*
 * Provides the byte helpers shared by the card decoders: big-endian reads of 2, 4 or n bytes, and
 * turning a packed 16-bit date plus an hour, a minute and a seconds index into a DateTime.
 */
using System;


namespace pelvaLio.FeliCa
{
    class ItMisc
    {
        // 16ビットの数値をDateオブジェクトにする
        static public DateTime ToDate(ushort bytes, int hour, int min, int index)
        {
            // The top 7 bits are the year after 2000, the next 4 the month and the low 5 the day.
            int year = bytes >> 9;
            int month = (bytes >> 5) & 0x0F;
            int day = bytes & 0x1F;
            // Invalid parts, including seconds outside 0 to 59, fall back to midnight at the start
            // of 2000.
            try {
                return new DateTime(year + 2000, month, day, hour, min, index);
            }
            catch (Exception)
            {
                return new DateTime(2000, 1, 1, 0, 0, 0);
            }
        }

        // 2バイト情報を数値に変換
        static public int ToShort(byte[] data, int index)
        {
            // Big-endian, so bytes 0x12 0x34 give 0x1234; index + 1 must be inside the array.
            int val = data[index] << 8;
            val |= data[index + 1];
            return val;
        }
        // 4バイト情報を数値に変換
        static public int ToInt(byte[] data, int index)
        {
            // A first byte of 0x80 or more gives a negative int; callers that mask with 0x00FFFFFF
            // drop that byte.
            int val = data[index + 0] << 24;
            val |= data[index + 1] << 16;
            val |= data[index + 2] << 8;
            val |= data[index + 3];
            return val;
        }

        // nバイト情報を数値に変換
        static public int ToNum(byte[] data, int index, int count)
        {
            // Reads count bytes big-endian, the first byte in the highest position; with a count
            // above 4 the early bytes shift out of the int.
            int val = 0;
            int ofs = count - 1;
            for (int i = 0; i < count; ++i)
            {
                val |= data[index + i] << (8 * ofs);
                --ofs;
            }
            return val;
        }
    }
}
