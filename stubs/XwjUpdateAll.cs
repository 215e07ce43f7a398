// Stand-in for the client's lower-machine (下位机, XWJ) upgrade window, which is not in this code: the host
// hands its forms to AppointmentUpgradeLogic. It holds only the state that logic reads and sets;
// StartUpgrade does no upgrade.
using System.Collections.Generic;
using System.Windows.Forms;

namespace Upgrade
{
    /// <summary>
    /// 下位机升级任务：只有预约升级逻辑(AppointmentUpgradeLogic)用到的状态
    /// </summary>
    public class XwjUpdate
    {
        public enum Type
        {
            undefine = -1,
            reserve,
            reserveWait,
            reserveRunning,
            reserveFinish,

            normalFinish = reserveFinish,
        }

        public Type Typee { get; set; } = Type.undefine;
        public int FixID { get; set; }
        public List<ushort> ListDevID { get; } = new List<ushort>();

        public void NextZwj()
        {
            if (Typee == Type.reserve || Typee == Type.reserveWait) Typee = Type.reserveRunning;
        }
    }

    /// <summary>
    /// 下位机升级窗口(预约升级中的任务)
    /// </summary>
    public class XwjUpdateAll : Form
    {
        public XwjUpdate Upgrade { get; } = new XwjUpdate();
        public Dictionary<int, bool> DicFixPrepared { get; } = new Dictionary<int, bool>();
        public List<string> ListUpgradeXwj { get; } = new List<string>();
        public string SelectedXwjType { get; set; } = string.Empty;

        public void StartUpgrade()
        {
        }

        public void NextZwj()
        {
            Upgrade.NextZwj();
        }
    }

    /// <summary>
    /// 下位机升级行
    /// </summary>
    public class UpdateXwjStatus
    {
    }
}
