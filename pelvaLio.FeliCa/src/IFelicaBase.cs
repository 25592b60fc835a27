/*
 * Declares the card reader operations the rest of the program calls. They load the driver library,
 * report device information, detect a card and read its blocks under a system and service code,
 * run notification-driven polling, and list a card's system and service codes. Every member
 * reports success as a bool or returns a value, and results come back through ref parameters.
 */
using System;
using System.Collections.Generic;

namespace pelvaLio.FeliCa
{
    // インタフェース抽象化
    public interface IFelicaBase
    {
        // ライブラリ操作
        bool IsOpenLibrary();
        bool OpenLibrary();
        bool CloseLibrary();

        // 機器情報取得
        string GetVersionInformation();
        int GetVersionNumber();

        // 交通系IC
        bool PollingOnce(ref byte[] idm, ref byte[] pmm, ushort sysCode);
        bool BlockRead(byte[] idm, ushort seviceCode, ushort sysCode, byte addr, ref byte[] data);
        // 一括サービス取得
        bool BlockReadAll(byte[] idm, ushort seviceCode, ushort sysCode, ref List<byte[]> data);

        // ポーリング制御
        bool SetCallback(IntPtr hWind);
        bool StartPolling(ushort sysCode);
        bool StopPolling();
        bool IsAlive();

        // システムコード／サービスコード取得
        bool RequestSystemCode(ref byte[] idm, ref List<ushort> sysCode);
        bool SearchServiceCode(ushort sysCode, ref List<ushort> serviceCode);
    }
}
