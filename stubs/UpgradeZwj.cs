// Replaces the UPGRADE_ZWJ protocol library: request packets the module sends to the server's
// backup service through UpgradeZwjClient.SendCmd, and the response packets (Cmd 130-142) it gets back.
using System.Collections.Generic;

namespace UPGRADE_ZWJ
{
    public static class CmdDefine
    {
        public enum DATA_TYPE : byte
        {
            DATA_TYPE_第一部分 = 1, // data
            DATA_TYPE_第二部分 = 2, // CRC trailer
            TYPE_BIN = DATA_TYPE_第一部分,
            VERSION = DATA_TYPE_第一部分,
        }

        public enum END_FLAG : byte
        {
            MIDDLE = 0, // data packet
            END = 1,    // ends a file (CRC)
            FINISH = 2, // ends all files
            START = MIDDLE,
            END_FLAG_中间包 = MIDDLE,
        }
    }

    public abstract class Packet
    {
        public readonly byte Cmd;
        public byte DevType;
        public ushort DevID;

        protected Packet(byte cmd, byte devType)
        {
            Cmd = cmd;
            DevType = devType;
        }

        public override string ToString() { return string.Format("{0} {1}-{2}", GetType().Name, DevType, DevID); }
    }

    public class PacketSetDevInfo : Packet
    {
        public bool IsNewDev;
        public PacketSetDevInfo(byte devType) : base(130, devType) { }
    }

    public class PacketSetDevInfoResp : Network.PacketResp
    {
        public uint MaxTestID;
    }

    public class PacketGetZwjSn : Packet
    {
        public PacketGetZwjSn(byte devType) : base(131, devType) { }
    }

    public class PacketGetZwjSnResp : Network.PacketResp
    {
        public byte[] SN = new byte[0];
    }

    public class PacketGetBackupFileName : Packet
    {
        public byte[] Guid = new byte[0];
        public byte FileType;
        public uint GottonFileInfoNum;
        public byte UnitID;
        public byte ChlID;
        public PacketGetBackupFileName(byte devType) : base(132, devType) { }
    }

    public class PacketGetBackupFileNameResp : Network.PacketResp
    {
        public class FileInfo
        {
            public byte[] FileName = new byte[0];
            public uint FileLen;
        }

        public uint TotalFileInfoNum;
        public List<FileInfo> ListFileInfo = new List<FileInfo>();
    }

    // A request for a part of a file (data, or its CRC).
    public abstract class PacketFilePart : Packet
    {
        public CmdDefine.DATA_TYPE DataType;
        public byte[] Guid = new byte[0];
        public uint Offset;
        public uint FileLen;
        public byte[] FileName = new byte[0];
        protected PacketFilePart(byte cmd, byte devType) : base(cmd, devType) { }
    }

    public class PacketGetZwjBackupFile : PacketFilePart
    {
        public PacketGetZwjBackupFile(byte devType) : base(133, devType) { }
    }

    public class PacketGetZwjBackupFileResp : Network.PacketResp
    {
        public CmdDefine.DATA_TYPE DataType;
        public uint Offset;
        public uint FileDataLen;
    }

    public class PacketGetSvrBackupFile : PacketFilePart
    {
        public PacketGetSvrBackupFile(byte devType) : base(135, devType) { }
    }

    public class PacketGetSvrBackupFileResp : Network.PacketResp
    {
        public CmdDefine.DATA_TYPE DataType;
        public uint Offset;
        public byte[] FileData = new byte[0];
    }

    public class PacketSetZwjBackupFile : Packet
    {
        public byte[] Guid = new byte[0];
        public CmdDefine.END_FLAG FileEndFlag;
        public uint Offset;
        public byte[] FileName = new byte[0];
        public byte[] FileData = new byte[0];
        public PacketSetZwjBackupFile(byte devType) : base(136, devType) { }
    }

    public class PacketSetZwjBackupFileResp : Network.PacketResp
    {
        public CmdDefine.END_FLAG FileEndFlag;
        public uint Offset;
        public uint FileDataLen;
    }

    public class PacketGetSvrFileVersion : Packet
    {
        public uint GottonVersionNum;
        public PacketGetSvrFileVersion(byte devType) : base(138, devType) { }
    }

    public class PacketGetSvrFileVersionResp : Network.PacketResp
    {
        public List<byte[]> ListVersion = new List<byte[]>();
    }

    public class PacketSetCurSvrFileVersion : Packet
    {
        public byte[] FileVersion = new byte[0];
        public PacketSetCurSvrFileVersion(byte devType) : base(139, devType) { }
    }

    public class PacketSetCurSvrFileVersionResp : Network.PacketResp
    {
    }

    public class PacketGetSvrBackupFileName : Packet
    {
        public uint GottonFileNameNum;
        public PacketGetSvrBackupFileName(byte devType) : base(140, devType) { }
    }

    public class PacketGetSvrBackupFileNameResp : Network.PacketResp
    {
        public List<PacketGetBackupFileNameResp.FileInfo> ListFileInfo = new List<PacketGetBackupFileNameResp.FileInfo>();
    }

    public class PacketSetRemarkInfo : Packet
    {
        public byte[] Remark = new byte[0];
        public PacketSetRemarkInfo(byte devType) : base(141, devType) { }
    }

    public class PacketSetRemarkInfoResp : Network.PacketResp
    {
    }

    public class PacketSetChlMove : Packet
    {
        public class MoveChlInfo
        {
            public byte MoveFromDevType, MoveFromDevID, MoveFromUnitID, MoveFromChlID;
            public uint MoveFromTestID, MoveFromSeqID;
            public byte MoveToDevType, MoveToDevID, MoveToUnitID, MoveToChlID;
            public uint MoveToTestID;
        }

        public int Index;
        public byte ChlEndFlag;
        public List<MoveChlInfo> ListMoveChlInfo = new List<MoveChlInfo>();
        public PacketSetChlMove(byte devType) : base(142, devType) { }
    }

    public class PacketSetChlMoveResp : Network.PacketResp
    {
    }
}
