/*
 * Holds the upgrade state of one device across the whole run: identity, version and progress data,
 * the backup files being fetched or restored with their stream, reader, writer and CRC, and the
 * tables used to move test channels to a new device type. The constructor fixes the old device,
 * type and ID; the upgrade code fills and resets the remaining properties step by step, and the
 * ZwjUpgrade handlers find a row and advance it in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Common;
using Network;
using UPGRADE_ZWJ;

namespace Upgrade
{
    /// <summary>
    /// 升级表格的一行：一台中位机的升级状态
    /// </summary>
    public class UpdateDevInfo
    {
        /// <summary>
        /// UpdateType values select which path RunGetSvrBaclupFile and SendZwjTftpFile take once
        /// the backup files are on disk; for example ZWJ_4S_1X_To_2X zips the flash folder,
        /// ZWJ_To_8X goes to RunChangeEsFile, and the 2X/4X-to-4X/5X values send the archive under
        /// NewDevType.
        /// </summary>
        public enum UpdateType
        {
            ZWJ_4S_1X_To_1X,
            ZWJ_4S_1X_To_2X,
            ZWJ_4S_2X_To_2X,
            ZWJ_4S_2X_To_4X,
            ZWJ_4S_2X_To_5X,
            ZWJ_4S_4X_To_4X,
            ZWJ_4S_4X_To_5X,
            ZWJ_4S_5X_To_5X,
            ZWJ_4S_8X_To_8X,
            ZWJ_4S_N_To_N,
            ZWJ_6S_0X_To_0X,
            ZWJ_8X_To_8X,
            ZWJ_To_8X,
            Zwj_To_Zwj,
        }

        /// <summary>
        /// 备份文件类型，依次获取
        /// </summary>
        public enum ZwjFileType : byte
        {
            /// <summary>
            /// Numbering starts at 1, so the four members are 1 to 4 and fit the byte base type.
            /// </summary>
            DevInfo = 1,
            MapInfo,
            TestIDInfo,
            TestSingleChlInfo,
        }

        /// <summary>
        /// NewDevType starts equal to OldDevType, so the upgrade code treats the device as keeping
        /// its type (no channel move, test ID argument 0) until NewDevType is set to something
        /// else.
        /// </summary>
        public UpdateDevInfo(Common.Device dev)
        {
            OldDev = dev;
            OldDevType = dev.DevType;
            NewDevType = dev.DevType;
            DevId = dev.DevID;
        }

        public Common.Device OldDev { get; private set; }
        public Common.DevType.type OldDevType { get; private set; }
        public Common.DevType.type NewDevType { get; set; }
        public ushort DevId { get; private set; }
        public string DevIP { get; set; } = string.Empty;
        public string GUID { get; set; } = string.Empty;
        public string GuidTip { get; set; } = string.Empty;
        public string ZwjSn { get; set; } = string.Empty;
        public bool IsChecked { get; set; }
        public string OldVerStr { get; set; } = string.Empty;
        public string NewVerStr { get; set; } = string.Empty;
        public ZWjVersion OldZwjVer { get; set; }
        public VersionInfoModel NewVerInfo { get; set; }
        public uint ZwjBinVer { get; set; }
        public string Zwj4SBinVer { get; set; } = string.Empty;
        public UpdateType UpdateTypee { get; set; }
        public UpdateZwjStatus.type UpgradeStatus { get; set; }
        public string ToolTip { get; set; } = string.Empty;
        public int Progress { get; set; }

        public UpgradeZwjClient ClientUpgrade { get; set; }
        public Thread ThreadTimeOut { get; set; }
        public int RunTimeOutCount { get; set; }
        /// <summary>
        /// Retry counter for failed file-chunk responses: the handlers test RepeatedCount++ &lt; 3,
        /// so the values 0, 1 and 2 allow three restarts and the fourth failure marks the row
        /// Failed. It is set back to 0 before each new file and before a restore starts.
        /// </summary>
        public int RepeatedCount { get; set; }

        // 备份/还原文件
        public string ZwjFileDir { get; set; } = string.Empty;
        /// <summary>
        /// Backup files in the order they are fetched; CurrZwjFileIndex points into it, and an
        /// index equal to Count means every file has been handled.
        /// </summary>
        public List<PacketGetBackupFileNameResp.FileInfo> ListZwjFileName { get; } = new List<PacketGetBackupFileNameResp.FileInfo>();
        public int CurrZwjFileIndex { get; set; }
        public ZwjFileType CurrZwjFileType { get; set; }
        public uint GottonFileCount { get; set; }
        public int CurrXwjIndex { get; set; }
        /// <summary>
        /// Open stream for the file being received; SaveZwjFile creates it, the writer and the
        /// reader only when FileWriter is null.
        /// </summary>
        public FileStream FStream { get; set; }
        public MyBinaryReader FileReader { get; set; }
        public MyBinaryWriter FileWriter { get; set; }
        /// <summary>
        /// Running CRC over every first-part chunk of the current file, compared with the CRC
        /// carried in the second-part response and reset between files and on retries.
        /// </summary>
        public Crc32 Crc32 { get; } = new Crc32();

        // 测试数据迁移
        public uint OldTestID { get; set; }
        public uint NewTestID { get; set; }
        /// <summary>
        /// A new random GUID is made for each row, so each row has its own 16-byte move identifier.
        /// </summary>
        public byte[] GuidMove { get; } = Guid.NewGuid().ToByteArray();
        public List<Channel> ListAllMoveChl { get; } = new List<Channel>();
        public List<PacketSetChlMove.MoveChlInfo> ListMoveChl { get; } = new List<PacketSetChlMove.MoveChlInfo>();
        public int CurrMoveChlPackIndex { get; set; }
        public Dictionary<int, Channel> DicMoveChl { get; } = new Dictionary<int, Channel>();
        public int DevSourceID { get; set; }
        public ushort DevDestID { get; set; }
        public List<Tuple<Channel, uint, uint, byte[]>> ListMove8XInfo { get; set; }
        public Dictionary<string, TempBoxMapTeam> DicMap { get; set; }
        public Dictionary<string, TempBoxMapTeam> DicFaildTempMap { get; set; }
        public Dictionary<long, List<Channel>> DicParalChl { get; set; }
        public Dictionary<long, List<Channel>> DicFaildeParalChl { get; set; }

        /// <summary>
        /// 完成提示中的设备名
        /// </summary>
        public string Info()
        {
            // Produces the old type's enum text, a hyphen and the ID, so the old type rather than
            // NewDevType names the device.
            return string.Format("{0}-{1}", OldDevType, DevId);
        }

        public override string ToString()
        {
            // Returns only the numeric ID, for example 12 gives "12".
            return DevId.ToString();
        }
    }
}
