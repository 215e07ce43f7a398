/*
 * Holds the current step of a Zwj upgrade and an optional tooltip, and turns them into display
 * text. The static Text maps each value of the nested type enum to a string from Common.Resource.
 * ToString reads both fields and appends the tooltip in parentheses when it has visible content.
 * Value and ToolTip can be set in any order, since the text is only built when ToString is called.
 */
using Common.Resource;

namespace Upgrade
{
    public class UpdateZwjStatus
    {
        /// <summary>
        /// Only Undefine has an explicit value, and each later member is one more than the one
        /// before, so ChlRunning is 1, OldZwjInfo is 4 and Finish is 31. Inserting or reordering
        /// members changes the number of every later member, including any value cast to or from
        /// int.
        /// </summary>
        public enum type
        {
            Undefine = 0,
            ChlRunning,
            ChlWorking,
            Wait,

            OldZwjInfo,
            Remark, 
            OldZwjPN, 
            GetZWJFileName, 
            BackupZwjFile, 
            SendTftpUpgradeFile,
            SendTftpZwjFile,
            SetTftp, 
            SendFile, 
            WaitRestart, 
            WaitChangeZwj, 
            NewZwjInfo, 
            NewZwjPN, 
            SetCurSvrFileVer, 
            GetZwjFileNameFromSvr,
            GetSvrFile, 
            ChangeFile, 
            ChlMove, 
            SetZwjFile,
            WaitZwjSecondRestart, 
            SendMap, 
            TempMap, 
            Move, 
            ResetMap,
            ChlParal,
            AdapterMap,
            Failed, 
            Finish, 
        }
        /// <summary>
        /// A new instance starts at Undefine (0), whose text is empty, so ToString gives "" until
        /// Value or ToolTip is set.
        /// </summary>
        private type _value;
        public type Value { get { return _value; } set { _value = value; } }

        /// <summary>
        /// Starts empty rather than null, but a null set through ToolTip is also accepted, because
        /// ToString checks it with IsNullOrWhiteSpace.
        /// </summary>
        private string _toolTip = string.Empty;
        public string ToolTip { get { return _toolTip; } set { _toolTip = value; } }

        /// <summary>
        /// Depends on no instance state. Undefine and any integer cast to type that is not a member
        /// both fall to an empty string. SendTftpUpgradeFile and SendFile return the same resource,
        /// so those two steps read alike.
        /// </summary>
        public static string Text(type t)
        {
            switch (t)
            {
                case type.Undefine: return "";
                case type.ChlRunning: return Resource.chlRunning;
                case type.ChlWorking: return Resource.chlWorking;
                case type.Wait: return Resource.wait;
                case type.OldZwjInfo: return Resource.sendDevInfo;
                case type.Remark: return Resource.sendRemark;
                case type.OldZwjPN: return Resource.GetZwjPN;
                case type.GetZWJFileName: return Resource.GetZwjFileName;
                case type.BackupZwjFile: return Resource.backupZwjFile;
                case type.SetTftp: return Resource.setTftp;
                case type.SendTftpUpgradeFile: return Resource.sendUpgradeFile;
                case type.SendTftpZwjFile: return Resource.sendStatueFileToZwj;
                case type.SendFile: return Resource.sendUpgradeFile;
                case type.WaitRestart: return Resource.waitRestartZwj;
                case type.WaitChangeZwj: return Resource.change3XZwj;
                case type.NewZwjInfo: return Resource.sendNewDevInfo;
                case type.NewZwjPN: return Resource.getNewDevSn;
                case type.SetCurSvrFileVer: return Resource.SetCurSvrFileVer;
                case type.GetZwjFileNameFromSvr: return Resource.GetZwjFileNameFromSvr;
                case type.GetSvrFile: return Resource.getZwjFile;
                case type.ChangeFile: return Resource.changeZwjFile;
                case type.ChlMove: return Resource.moveChlData;
                case type.SetZwjFile: return Resource.sendZwjFile;
                case type.WaitZwjSecondRestart: return Resource.waitRestartZwjSecond;
                case type.SendMap: return Resource.sendMap;
                case type.TempMap: return Resource.setTempBox;
                case type.Move: return Resource.MoveTestData;
                case type.ResetMap: return Resource.SetMap;
                case type.ChlParal: return Resource.paral;
                case type.AdapterMap: return Resource.SendAdapterMap;
                case type.Finish: return Resource.finish;
                case type.Failed: return Resource.failed;
                default: return "";
            }
        }

        public override string ToString()
        {
            // A tooltip made only of blanks counts as absent here, so the step text is returned
            // alone.
            if (string.IsNullOrWhiteSpace(_toolTip)) return Text(_value);
            // For example, Value = Wait with ToolTip "3/10" gives the wait text followed by
            // "(3/10)". With Value = Undefine and a tooltip, the result is just "(3/10)".
            return string.Format("{0}({1})", Text(_value), _toolTip);
        }

    }
}
