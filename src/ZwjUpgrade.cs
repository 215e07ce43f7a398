/*
 * Runs a device upgrade, backup or recovery session over a shared list of UpdateDevInfo rows.
 * AddMiddleDevRow fills the list and asks the server for each device's IP and version.
 * StartUpgrade validates the package and the checked rows, creates a fresh temporary directory
 * with one subfolder per row, then branches on Typee to the direct, smooth, backup, recovery or
 * 8X-smooth start routine. Version handling turns the first four characters of a version file name
 * into a ZWjVersion and its second dot-separated field into a sub-version, and
 * CompareUpgradeVersionTypes uses both to reject packages and to set each row's UpdateTypee.
 * Completion is judged from the UpgradeStatus of checked rows: CheckFinish sets _isUpdateFinished
 * once, and ZwjUpgrade_FormClosing refuses to close while work is pending before Release frees
 * per-row resources and the client subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Network;
using System.Runtime.InteropServices;
using Common;
using System.Linq;
using Tftp.Net;
using System.Threading;

namespace Upgrade
{
    /// <summary>
    /// 中位机升级类
    /// </summary>
    public partial class ZwjUpgrade : Common.IStepDownloadStepGuidFile
    {
        #region 属性变量
        #region 事件
        /// <summary>
        /// 升级结果
        /// </summary>
        public event UpgradeResultHandle OnUpgradeResult;
        /// <summary>
        /// Raised by Refresh with an empty EventArgs, and only when a handler is attached.
        /// </summary>
        public event System.EventHandler OnRefresh;
        #endregion

        public StartUpFTPDelegate _StartUpFTP;
        /// <summary>
        /// Session mode, also compared by order. Values at or above Type.reserve make
        /// ZwjUpgrade_FormClosing return false at once. Values below Type.reserveWait make
        /// StartUpgrade check for recent DF uploads. CheckFinish moves any value at or above
        /// reserveWait to reserveFinish.
        /// </summary>
        protected Type _type;
        public Type Typee
        {
            get { return _type; }
            set { _type = value; }
        }
        /// <summary>
        /// The constructor subscribes to this client's OnLineMsg and Release unsubscribes, so each
        /// instance should be released exactly once when it is done.
        /// </summary>
        protected readonly Network.Client _client;
        public Network.Client Client { get { return _client; } }
        /// <summary>
        /// 升级结果监控
        /// </summary>
        public List<UpdateDevInfo> ListUpgradeInfo { get { return _listUpgradeInfo; } }
        protected const int MAX_REPEAT_COUNT = 3;        
        /// <summary>
        /// Well-known UDP port of the TFTP protocol.
        /// </summary>
        public const int TFTP_PORT = 69;
        /// <summary>
        /// StartUpgradeDirect and StartUpgradeSmooth reset this to 10 every time they run, so a
        /// value set from outside lasts only until the next start.
        /// </summary>
        private int _count = 10;
        /// <summary>
        /// 升级倒计时，单位是秒，10
        /// </summary>
        public int Count 
        {
            get
            {
                return _count;
            }
            set
            {
                _count = value;
            }
        }
        public string SvrIP
        {
            get { return _svrIP; }
            set { _svrIP = value; }
        }

        /// <summary>
        /// 升级用户名
        /// </summary>
        public string User { get; set; } = string.Empty;
         /// <summary>
        /// 是否升级开始(client_OnLineMsg接收回应命令之前，正在升级)
        /// </summary>
        protected bool _isRunningUpdate = false;
        /// <summary>
        /// StartUpgradeSmooth returns early while this is true. ZwjUpgrade_FormClosing uses it
        /// together with _isUpdateFinished and IsFinish to decide whether closing is allowed.
        /// </summary>
        public bool IsRunningUpdate { get { return _isRunningUpdate; } }
        /// <summary>
        /// 是否完成升级（包括成功和失败)
        /// </summary>
        protected bool _isUpdateFinished = false;
        /// <summary>
        /// 用户选择完成升级，设置到每个Ctrl后，每个Ctrl可以根据这一部分升级完成
        /// </summary>
        public bool IsUpdateFinished { get { return _isUpdateFinished; } }
        /// <summary>
        /// 新的升级版本，如COM_VC_00.00.12_04_4S_2_T_V00.01.34_BXX_20150706_1800_14068.zip
        /// </summary>
        public string NewUpgradeVer { get; set; } = string.Empty;

        /// <summary>
        /// Target device type. In Smooth8X mode AddMiddleDevRow looks up a device of this type with
        /// the same ID to fill NewVerStr. CompareUpgradeVersionTypes compares it with the old
        /// device type.
        /// </summary>
        private Common.DevType.type _newDevType;
        public Common.DevType.type NewDevType
        {
            get { return _newDevType; }
            set { _newDevType = value; }
        }

        /// <summary>
        /// Holds every row added by AddMiddleDevRow, checked or not. Rows are keyed by device type
        /// and ID, and a pair already present is not added again.
        /// </summary>
        private List<UpdateDevInfo> _listUpgradeInfo = 
            new List<UpdateDevInfo>();

        /// <summary>
        /// TFTP下载的上层目录的ip地址
        /// </summary>
        private string _svrIP = "127.0.0.1";

        /// <summary>
        /// TFTP下载的根目录绝对路径，这个路径为Root / Dir / ChlId
        /// </summary>
        private string _tftpPath = string.Empty;

        /// <summary>
        /// TFTP下载的根目录绝对路径
        /// </summary>
        public string TftpPath
        {
            get { return _tftpPath; }
            set { _tftpPath = value; }
        }

        /// <summary>
        /// When true, ZwjUpgrade_FormClosing writes its refusal to the error log instead of asking
        /// the parent to show a message box.
        /// </summary>
        private bool _noMessageBox = false;
        /// <summary>
        /// 是否禁止消息框;
        /// 自动升级时这里为true
        /// </summary>
        public bool NoMessageBox
        {
            get { return _noMessageBox; }
            set { _noMessageBox = value; }
        }

       

        /// <summary>
        /// 是否升级失败
        /// </summary>
        protected bool _isFailed = false;

        public bool IsFailed { get { return _isFailed; } }

        /// <summary>
        /// TFTP下载识别下层目录;
        /// 必须在C++项目升级中用到这个,TFTP绝对路径ZwjUpgrade.TftpPath,
        /// </summary>
        private string _tftpDir = string.Empty;
        /// <summary>
        /// TFTP下载识别下层目录;
        /// 必须在C++项目升级中用到这个,TFTP绝对路径ZwjUpgrade.TftpPath,
        /// </summary>
        public string TftpDir
        {
            get { return _tftpDir; }
            set { _tftpDir = value; }
        }


        
        /// <summary>
        /// 是否在修复，就不自动升级里面的4S设备;
        /// 如修复为ZWJ_4S_1X，遍历到一个4S的值的时候跳过
        /// </summary>
        private int _fixID = 0;
        /// <summary>
        /// 是否在修复，就不自动升级里面的4S设备;
        /// 如修复为ZWJ_4S_1X，遍历到一个4S的值的时候跳过
        /// </summary>
        public int FixID
        {
            get { return _fixID; }
            set { _fixID = value; }
        }

        /// <summary>
        /// Set to true only after ZwjUpgrade_FormClosing has called Release successfully.
        /// </summary>
        private bool _isClosed = false;
        /// <summary>
        /// Receives the UI calls ShowMessageBox (from ZwjUpgrade_FormClosing) and ShowTip (from
        /// CheckFinish).
        /// </summary>
        private IUpgrade _parent;

        private byte[] _zwjBuf;
        public byte[] ZwjBuf
        {
            get { return _zwjBuf; }
            set { _zwjBuf = value; }
        }

        private byte[] _bootBuf;
        public byte[] BootBuf
        {
            get { return _bootBuf; }
            set { _bootBuf = value; }
        }

        private uint _ZwjBinVer;
        public uint ZwjBinVer
        {
            get { return _ZwjBinVer; }
            set { _ZwjBinVer = value; }
        }

        private string _Zwj4SBinVer = string.Empty;
        public string Zwj4SBinVer
        {
            get { return _Zwj4SBinVer; }
            set { _Zwj4SBinVer = value; }
        }

        /// <summary>
        /// StartUpgrade sets this from the package file name before running any other check. An
        /// empty path gives ZWJ_4S_1X, because GetZwjVerType maps blank input to that value.
        /// </summary>
        private ZWjVersion _upgradeFile4SVer;
        public ZWjVersion UpgradeFile4SVer
        {
            get { return _upgradeFile4SVer; }
            set { _upgradeFile4SVer = value; }
        }

        /// <summary>
        /// Null until StartUpgrade runs in Smooth8X mode and creates it. Release disposes it when
        /// present.
        /// </summary>
        public HisContinueMultLoading HisContinue
        {
            get { return _hisContinue; }
        }

        /// <summary>
        /// Stored by StartUpgrade and later passed as the thread argument when StartUpgradeSmooth
        /// starts RunLoadUpgradeFileThread.
        /// </summary>
        private string _UpgradeFilePath = string.Empty;
        private List<string> _listVersionName = new List<string>();
        private string _RecoverSvrVersion = string.Empty;
        private Dictionary<ITftpTransfer, UpdateDevInfo> _dicTftpClient = new Dictionary<ITftpTransfer, UpdateDevInfo>();
        protected Dictionary<uint, DateTime> _dicLastRecDf = new Dictionary<uint, DateTime>();
        private Dictionary<int, int> dicDevGetZWJcount = new Dictionary<int, int>();
        private Dictionary<uint, int> _dicProgress = new Dictionary<uint, int>();
        private List<Common.Channel> _listFailedMoveChl = new List<Common.Channel>();
        #endregion
       

        /// <summary>
        /// Subscribes to OnLineMsg so that replies to the requests sent from AddMiddleDevRow reach
        /// _client_OnLineMsg.
        /// </summary>
        public ZwjUpgrade(Network.Client client,IUpgrade parent)
        {
            _client = client;
            _client.OnLineMsg += new NetMsg( _client_OnLineMsg);
            _parent = parent;
        }

        /// <summary>
        /// 显示工作状态
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {           
            // Only the reserve modes get status text: wait, running, finished, or empty for
            // reserve itself. Every other mode returns the default object text.
            string text = ""; 
            switch (Typee)
            {
                case Type.reserveWait:
                    text = Common.Resource.Resource.wait;
                    break;
                case Type.reserveRunning:
                    text = Common.Resource.Resource.Upgrading;
                    break;
                case Type.reserveFinish:
                    text =Common.Resource.Resource.upgradeFinish;
                    break;
                case Type.reserve:
                    text = "";
                    break;
                default:
                    text = base.ToString();
                    break;
            }
            return text;
   
        }

        /// <summary>
        /// 以添加中间设备规则添加(与客户端本地升级里用的AddRow不同)
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="bChecked"></param>
        /// <returns></returns>
        public UpdateDevInfo AddMiddleDevRow(Common.Device dev, bool bChecked)
        {
            // Matches on both device type and ID. If the row already exists it is returned
            // unchanged, and bChecked is ignored in that case.
            UpdateDevInfo row = LookForRow((byte)dev.DevType, dev.DevID);
            if (null == row)
            {
                row = new UpdateDevInfo(dev);
                ListUpgradeInfo.Add(row);

                // A blank ZwjVer becomes ZWJ_4S_1X. An unrecognised prefix throws at this point,
                // after the row is already in the list.
                row.OldZwjVer = GetZwjVerType(dev.ZwjVer);                             
                row.IsChecked = bChecked;

                // Devices of type CLOUD and above take their version and GUID straight from the
                // device object. The row is marked ChlWorking as soon as one of its channels is
                // running.
                if (dev.DevType >= Common.DevType.type.CLOUD)
                {
                    row.OldVerStr = dev.ZwjVer;
                    row.GUID = dev.ZwjGuid;
                    foreach (Common.Channel p in Client.LookForChls(dev.DevType, dev.DevID))
                    {
                        if (true == p.IsRunning)
                        {
                            //云端运行中：
                            row.UpgradeStatus = UpdateZwjStatus.type.ChlWorking;
                            break;
                        }
                    }
                }
                //云端不用getZwjIP
                else
                {
                    // These requests are only sent here. Their replies arrive later through the
                    // OnLineMsg subscription, so the row's IP and version are not filled in when
                    // this method returns.
                    _client.SendGetZwjIP(dev.DevType, dev.DevID,this);
                    _client.SendGetZwjVer(dev.DevType,dev.DevID,this);
                }

                   

                // In 8X smooth mode the row's old device keeps its current version, and NewVerStr
                // holds the version of the matching device of NewDevType, if one exists.
                if (_type == Type.Smooth8X)
                {
                    //8X平滑升级上层，老版本NewVerStr用来存储最新版本
                    var newDev = _client.LookForDev(_newDevType, row.DevId);
                    if (null != newDev)
                        row.NewVerStr = newDev.ZwjVer;
                }
            }
            return row;
        }

        public void RefreshDisplayStep(object step)
        {

        }

        private void Refresh()
        {
            // Guards against raising the event when no handler is attached.
            if (this.OnRefresh != null)
            {
                this.OnRefresh(this, new EventArgs());
            }
        }

        /// <summary>
        /// ZwjUpgrade关闭，把Ctrl上的东西销毁
        /// </summary>
        public bool ZwjUpgrade_FormClosing()
        {
            //后面类型的不是中位机的升级
            if (_type >= Type.reserve)
            {
                return false;
            }

            // Closing is refused while an upgrade has started, has not been flagged finished, and
            // at least one checked row is still below Failed status. No resources are released in
            // that case.
            if (_isRunningUpdate && !_isUpdateFinished && !IsFinish())
            {
                if (!_noMessageBox)
                {
                    _parent.ShowMessageBox(Common.Resource.Resource.canNotCloseBeforeFinish, false);
                    return false;
                }
                else
                {
                    LogFile.LogErr(Common.Resource.Resource.canNotCloseBeforeFinish);
                    return false;
                }
            }
            
            // Resources are freed before _isClosed is set. A refusal above therefore leaves the
            // session fully usable.
            Release();
            _isClosed = true;
            LogFile.LogHit("退出升级中位机");
            return true;
        }
        
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Release()
        {
            // Walks every row, checked or not, disposing its upgrade connection and closing its
            // temporary file handles.
            foreach (UpdateDevInfo row in ListUpgradeInfo)
            {
                if (null != row.ClientUpgrade)
                {
                    row.ClientUpgrade.Dispose();
                    row.ClientUpgrade = null;
                }

                ReleaseTempFile(row);                
            }
            // Removing a new delegate instance works because delegates compare equal when they
            // share target and method.
            _client.OnLineMsg -= new NetMsg(_client_OnLineMsg);
            // Only Smooth8X mode creates this object, so the other modes skip it here.
            if (_hisContinue!=null)
            {
                _hisContinue.Dispose();
            }
        }

        protected void ReleaseTempFile(UpdateDevInfo row)
        {
            // Each handle is closed and then set to null, so calling this twice on the same row
            // does nothing the second time.
            if (null != row.FileWriter)
            {
                row.FileWriter.Close();
                row.FileWriter = null;
            }
            if (null != row.FileReader)
            {
                row.FileReader.Close();
                row.FileReader = null;
            }

            if (null != row.FStream)
            {
                row.FStream.Close();
                row.FStream = null;
            }
        }

       

        /// <summary>
        /// 检查是否全部完成
        /// </summary>
        protected void CheckFinish()
        {            
                // IsFinish also returns true when no row is checked, so an empty selection counts
                // as finished.
                if (true == IsFinish())
                {
                   if (Typee >= Type.reserveWait)
                    {
                      
                       Typee = Type.reserveFinish;
                   }
                    // Ensures ShowTip runs only once per session, however often CheckFinish is
                    // called after completion.
                    if (false == _isUpdateFinished)
                    {
                        _isUpdateFinished = true;
                        _parent.ShowTip();
                    }
                }
         
        }

        /// <summary>
        /// 通过历史升级包真实ZWjBin版本得到设备类型
        /// 升级到的版本
        /// 有二种获取方式：
        /// 1.通过3.9.4.0+的TestSimu.ini获取设备类型
        /// 2.历史版本写在军哟算法中，如果3940没有真不出来就使用军哟算法。防止每次都升级
        /// </summary>
        /// <param name="zwjBinVer"></param>
        /// <returns></returns>       
        public Common.DevType.type GetNewDevType(uint zwjBinVer)
        {
            //只兼容到3900，之后需要升级的话只能用ini方式获取了
            switch (zwjBinVer)
            {
                // Bin versions 4 to 11 are mapped here directly. For example, 6 gives SCZT_V3 and
                // 9 gives SCZT_V4. Any other value is looked up through TestSimuIni, and a result
                // below SCZT_V2 throws invalidFileVersion with the number appended.
                case 4:
                    return Common.DevType.type.SCZT_V2;
                case 5:
                case 6:
                    return Common.DevType.type.SCZT_V3;
                case 7:
                case 8:
                case 9:
                case 10:
                case 11:
                    return Common.DevType.type.SCZT_V4;
                default:
                    //之后的获取的兼容性只能靠ini获取
                    var ini = Common.TestSimuIni.ZwjBinVerDevType(zwjBinVer);
                    if (ini < Common.DevType.type.SCZT_V2)
                        throw new Exception(string.Format("{0}:{1}",Common.Resource.Resource.invalidFileVersion,zwjBinVer));
                    return ini;
                    
            }
        }

        /// <summary>
        /// 获取升级版本类别;
        /// BCD0_06.00.11_04_4S_1_K_V01.03.44_B_20150309_1800_8678.zip
        /// 字符串为空升级把原来的算作1.X
        /// </summary>
        /// <param name="strVer"></param>
        /// <returns></returns>
        public ZWjVersion GetZwjVerType(string strVer)
        {
            //字符串为空升级把原来的算作1.X
            if (string.IsNullOrWhiteSpace(strVer))
            {
                // Blank or null input counts as ZWJ_4S_1X before any parsing happens.
                return ZWjVersion.ZWJ_4S_1X;
            }

             // Directories are stripped and the first four characters of the name are compared
             // without regard to case. For example, a name beginning with "4s_5" becomes "4S_5"
             // and maps to ZWJ_4S_5X. A name shorter than four characters makes Substring throw.
             string strPrefix= System.IO.Path.GetFileName(strVer).Substring(0, 4);
            if (strPrefix.ToUpper() == "4S_2")
            {
                return ZWjVersion.ZWJ_4S_2X;
            }
            else if (strPrefix.ToUpper() == "4S_8")
            {
                return ZWjVersion.ZWJ_4S_8X;
            }
            else if (strPrefix.ToUpper() == "4S_N")
	        {
                return ZWjVersion.ZWJ_4S_N;
	        }
            else if (strPrefix.ToUpper() == "4S_1")
            {
                return ZWjVersion.ZWJ_4S_1X;
            }
            else if (strPrefix.ToUpper() == "4S_4")
            {
                return ZWjVersion.ZWJ_4S_4X;
            }
            else if (strPrefix.ToUpper() == "4S_5")
            {
                return ZWjVersion.ZWJ_4S_5X;
            }else if (strPrefix.ToUpper() == "6S_0")
            {
                return ZWjVersion.ZWJ_6S_0X;
            }
            else
            {
                // Any prefix not listed above is rejected with undefineUpgradeFileVer, so callers
                // must expect an exception for foreign file names.
                throw new Exception(Common.Resource.Resource.undefineUpgradeFileVer);                
            }
        }

        /// <summary>
        /// 获取设备当前升级版本类别
        /// BCD0_06.00.11_04_4S_1_K_V01.03.44_B_20150309_1800_8678.zip
        /// 字符串为空升级把原来的算作1.X
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public ZWjVersion GetZwjOldVerType(UpdateDevInfo row)
        {
            //字符串为空升级把原来的算作1.X
            if (string.IsNullOrWhiteSpace(row.OldVerStr))
            {
                return ZWjVersion.ZWJ_4S_1X;
            }
            // The blank case is also handled inside GetZwjVerType, so both paths return ZWJ_4S_1X
            // for an empty OldVerStr.
            return GetZwjVerType(row.OldVerStr);

        }

        /// <summary>
        /// 获取次版本;
        /// 2.x : 11, 3.x : 0
        /// BCD0_06.00.11_04_4S_1_K_V01.03.44_B_20150309_1800_8678.zip
        /// 字符串为空升级把原来的算作1.X
        /// </summary>
        /// <param name="strVer"></param>
        /// <returns></returns>
        public int GetBinSubVer(string strVer)
        {
            // Runs GetZwjVerType first, so an unknown prefix throws here even though the
            // sub-version is read from a different part of the string.
            ZWjVersion ver = GetZwjVerType(strVer);

            // Splits the whole string, path included, on '.', and the second field is the
            // sub-version. For example, "4S_2_V01.11.3" gives "4S_2_V01", "11", "3", so the result
            // is 11. A non-numeric second field leaves TryParse at 0.
            string[] strSubVer = strVer.Split('.');
            if (strSubVer.Count() < 2)
            {
                return 0;
            }

            // This list covers every value GetZwjVerType can return.
            if (ver == ZWjVersion.ZWJ_4S_1X
                || ver == ZWjVersion.ZWJ_4S_2X
                || ver == ZWjVersion.ZWJ_4S_8X
                || ver == ZWjVersion.ZWJ_6S_0X
                || ver == ZWjVersion.ZWJ_4S_4X
                || ver == ZWjVersion.ZWJ_4S_5X
                || ver == ZWjVersion.ZWJ_4S_N)
            {
                int subVer = 0;
                int.TryParse(strSubVer[1], out subVer);
                return subVer;
            }
            return 0;
        }

        /// <summary>
        /// 获取次版本老版本;
        /// 2.x : 11, 3.x : 0
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        protected int GetZwjOldSubVer(UpdateDevInfo row)
        {
            // An empty OldVerStr gives 0 through the early return above.
            return GetBinSubVer(row.OldVerStr);
        }

        /// <summary>
        /// Only the four user-selectable modes have display text. Any other Type yields an empty
        /// string.
        /// </summary>
        public static string Text(Type t)
        {
            string str = string.Empty;
            switch (t)
			{
			case  Type.UpgradeDirect:
                str = Common.Resource.Resource.upgradeDirect;
                break;
		   case Type.UpgradeSmooth:
                str = Common.Resource.Resource.upgradeSmooth;               
                break;
		   case Type.BackupData:
               str = Common.Resource.Resource.backupData;
                break;
		    case Type.Recovery:
                str = Common.Resource.Resource.recoveryData;              
                break;
		
			}
            return str;
        }


        /// <summary>
        /// Reverses Text by comparing against the same resource strings. Text that matches none of
        /// them, including an empty string, gives Type.undefine.
        /// </summary>
        public static Type TextToType(string str)
        {

            Type t = Type.undefine;
            if (str == Common.Resource.Resource.upgradeDirect)
            {
                t = Type.UpgradeDirect;
            }else if (str == Common.Resource.Resource.upgradeSmooth)
            {
                t = Type.UpgradeSmooth;
            }
            else if (str == Common.Resource.Resource.backupData)
            {
                t = Type.BackupData;
            }
            else if (str == Common.Resource.Resource.recoveryData)
            {
                t = Type.Recovery;
            }
            return t;
        }


        /// <summary>
        /// 对比
        /// </summary>
        /// <param name="bVerBack"></param>
        /// <param name="ver"></param>
        /// <param name="strUpgradeFileName"></param>
        public void CompareUpgradeVersionTypes(UpdateDevInfo row, ref bool bVerBack, ZWjVersion ver,string strBinVerStr, string strUpgradeFileName)
        {
            // Throws with a localized message for every rejected combination. On success it sets
            // row.UpdateTypee, and for cross-series upgrades it also sets row.NewVerInfo. The
            // caller must initialise bVerBack, because this method only ever sets it to true.
            Common.Device oldDev = row.OldDev;
            string strOldVer = row.OldVerStr;
            // Fields of the old version split on '.'. The first field appears in the
            // ZwjUpgradeEnable error messages, and the fields are passed whole to the
            // Check...Version helpers.
            string[] strOldSubVer = strOldVer.Split('.');
            //获取文件名，没有.zip等

            string strUpgradeVer = System.IO.Path.GetFileNameWithoutExtension(
                strUpgradeFileName);

            //升级文件必须是zip格式
            if (Path.GetExtension(strUpgradeFileName).ToUpper()==".ZIP")
            {
                if (string.IsNullOrWhiteSpace(strBinVerStr))
                {
                    throw new Exception(string.Format(Common.Resource.Resource.unableUpgradeFile));
                }

                if (strUpgradeVer != strBinVerStr)
                {
                    throw new Exception(string.Format(Common.Resource.Resource.donotRenameUpgradeFileName));
                }
            }

            //检查版本兼容性
            if (false == CheckZwjVer(row.OldVerStr, strBinVerStr))
            {
                throw new Exception(Common.Resource.Resource.CompatibleError);
            }

            ZWjVersion origialVerType = GetZwjVerType(strOldVer);
            ZWjVersion toUpgradeVerType = GetZwjVerType(strUpgradeVer);
            int origialSubVer = GetBinSubVer(strOldVer);
            int toUpgradeSubVer = GetBinSubVer(strUpgradeVer);
            //二者比较，判读是否升级回滚
            if (origialVerType > toUpgradeVerType)
            {
                bVerBack = true;
            }
            //大版本一样，比较次级别版本
            else if (origialVerType == toUpgradeVerType)
            {
                if (toUpgradeSubVer < origialSubVer)
                {
                    bVerBack = true;
                }
            }

            //当前的版本
            ZWjVersion oldVerType = GetZwjVerType(strOldVer);

            // ver selects the target series. The allowed moves are 1X to 1X, 1X or 2X to 2X, 8X to
            // 8X, 6S_0 to 6S_0, N to N, 2X or 4X to 4X, and 4X or 5X to 5X. Anything else throws.
            if (ver == ZWjVersion.ZWJ_4S_1X)
            {
                if (ZWjVersion.ZWJ_4S_1X != oldVerType)
                {
                    throw new Exception(string.Format(Common.Resource.Resource2.UpgradePackageTypeInconsistent,
                        oldDev.DevType, oldDev.DevID));
                }
                else
                {
                    //只能后面的设备类型平滑升级
                    if (Type.UpgradeSmooth == Typee && NewDevType < oldDev.DevType)
                    {
                        throw new Exception(string.Format(Common.Resource.ResourceN.ZwjUpgradeSmoothEnable,
                        oldDev.DevType, oldDev.DevID, oldDev.DevType, NewDevType));
                    }
                    row.UpdateTypee = UpdateDevInfo.UpdateType.ZWJ_4S_1X_To_1X;
                }
            }
            else if (ver == ZWjVersion.ZWJ_4S_2X)
            {
                // The 2X series requires the target device type to equal the current one.
                if (oldDev.DevType != NewDevType)
                {
                    throw new Exception(string.Format(Common.Resource.ResourceN.ZwjUpgradeSmoothEnable,
                        oldDev.DevType, oldDev.DevID, oldDev.DevType, NewDevType));
                }

                //大于3.8.11才能升级中位机
                if (toUpgradeSubVer < 11)
                {
                    throw new Exception(string.Format(Common.Resource.Resource1.unableUpgradeFile, (strUpgradeFileName)));
                }
                if (ZWjVersion.ZWJ_4S_1X == oldVerType)
                {
                    row.NewVerInfo = new VersionInfoModel();
                    row.NewVerInfo.Version = strUpgradeVer;
                    // Any further constraints on the 1X to 2X move, read from the old version
                    // fields, are applied by Check1XTo2XVersion.
                    Check1XTo2XVersion(strOldSubVer, oldDev, row);

                    row.UpdateTypee = UpdateDevInfo.UpdateType.ZWJ_4S_1X_To_2X;
                    
                }
                else if (ZWjVersion.ZWJ_4S_2X == oldVerType)
                {
                    // An existing 2X device with a sub-version below 11 cannot be upgraded within
                    // 2X either.
                    if (origialSubVer < 11)
                    {
                        throw new Exception(string.Format(Common.Resource.Resource.unableUpgradeVer,
                              oldDev.DevType, oldDev.DevID,strOldVer));
                    }
                    row.UpdateTypee = UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_2X;
                }
                else
                {
                    throw new Exception(string.Format(Common.Resource.Resource.ZwjUpgradeEnable,
                        oldDev.DevType, oldDev.DevID, strOldSubVer[0], "4S_2"));
                }
            }
            else if (ver == ZWjVersion.ZWJ_4S_8X)
            {
                if (ZWjVersion.ZWJ_4S_8X != oldVerType)
                {
                    throw new Exception(string.Format(Common.Resource.Resource.ZwjUpgradeEnable,
                        oldDev.DevType, oldDev.DevID, strOldSubVer[0], "4S_8"));
                }
                else
                {
                    row.UpdateTypee = UpdateDevInfo.UpdateType.ZWJ_4S_8X_To_8X;
                }
            }
            else if (ver == ZWjVersion.ZWJ_6S_0X)
            {
                if (ZWjVersion.ZWJ_6S_0X != oldVerType)
                {
                    throw new Exception(string.Format(Common.Resource.Resource.ZwjUpgradeEnable,
                        oldDev.DevType, oldDev.DevID, strOldSubVer[0], "6S_0"));
                }
                else
                {
                    row.UpdateTypee = UpdateDevInfo.UpdateType.ZWJ_6S_0X_To_0X;
                }
            }
            else if (ver == ZWjVersion.ZWJ_4S_N)
            {
                if (ZWjVersion.ZWJ_4S_N != oldVerType)
                {
                    throw new Exception(string.Format(Common.Resource.Resource.ZwjUpgradeEnable,
                        oldDev.DevType, oldDev.DevID, strOldSubVer[0], "4S_N"));
                }
                else
                {
                    row.UpdateTypee = UpdateDevInfo.UpdateType.ZWJ_4S_N_To_N;
                }
            }
            else if (ver == ZWjVersion.ZWJ_4S_4X)
            {
                if (ZWjVersion.ZWJ_4S_4X == oldVerType)
                {
                    row.UpdateTypee = UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_4X;
                }
                else if (ZWjVersion.ZWJ_4S_2X == oldVerType)
                {
                    row.NewVerInfo = new VersionInfoModel();
                    row.NewVerInfo.Version = strUpgradeVer;
                    // Any further constraints on the 2X to 4X move are applied by
                    // Check2XTo4XVersion, after NewVerInfo is filled.
                    Check2XTo4XVersion(strOldSubVer, oldDev, row);

                    row.UpdateTypee = UpdateDevInfo.UpdateType.ZWJ_4S_2X_To_4X;                    
                }
                else
                {
                    throw new Exception(string.Format(Common.Resource.Resource.ZwjUpgradeEnable,
                        oldDev.DevType, oldDev.DevID, strOldSubVer[0], "4S_4"));
                }
            }
            else if (ver == ZWjVersion.ZWJ_4S_5X)
            {
                if (ZWjVersion.ZWJ_4S_5X == oldVerType)
                {
                    row.UpdateTypee = UpdateDevInfo.UpdateType.ZWJ_4S_5X_To_5X;
                }
                else if (ZWjVersion.ZWJ_4S_4X == oldVerType)
                {
                    row.NewVerInfo = new VersionInfoModel();
                    row.NewVerInfo.Version = strUpgradeVer;
                    // Any further constraints on the 4X to 5X move are applied by
                    // Check4XTo5XVersion, after NewVerInfo is filled.
                    Check4XTo5XVersion(strOldSubVer, oldDev, row);

                    row.UpdateTypee = UpdateDevInfo.UpdateType.ZWJ_4S_4X_To_5X;
                }
                else
                {
                    throw new Exception(string.Format(Common.Resource.Resource.ZwjUpgradeEnable,
                        oldDev.DevType, oldDev.DevID, strOldSubVer[0], "4S_5"));
                }
            }
            else
            {//升级包文件格式错误
                throw new Exception(Common.Resource.Resource.invalidFileVersion);  
            }
        }
        //目标文件转当前的版本备份有效;
        private bool CheckZwjVer(string strOldVer,string strBinVer)
        {
            // Compares the fifth '_'-separated field of each version, with "00" used when a string
            // has fewer than five fields. For example, "A_B_C_D_01" against "A_B_C_D_02" logs an
            // error and returns false, while two versions that both lack a fifth field compare as
            // "00" and pass.
            string strNewVerNode = "00";
            var  newCnt=strBinVer.Split('_');
            if (newCnt.Count()>=5)
            {
                strNewVerNode = newCnt[4];
            }

            string strOldVerNode = "00";
            var oldCnt = strOldVer.Split('_');
            if (oldCnt.Count() >= 5)
            {
                strOldVerNode = oldCnt[4];
            }

            if (strOldVerNode!=strNewVerNode)
            {
                LogFile.LogErr(string.Format("当前程序版本{0},升级文件获取要恢复的版本{1},程序不兼容",
                    strOldVer, strBinVer));
                return false;
            }
            else
            {
                return true;
            }
             
        }

        /// <summary>
        /// 通过设备ID查找行;
        /// 因为恢复设备，传进来忽略通道类型
        /// </summary>
        /// <param name="sDevID"></param>
        /// <returns></returns>  
        protected UpdateDevInfo LookForRow(ushort sDevID, bool bChecked)
        {
            // With bChecked true only checked rows are searched. Device type is ignored, so the
            // first row with that ID wins.
            foreach (UpdateDevInfo row in ListUpgradeInfo)
            {
                if ( !bChecked || row.IsChecked)
                {
                    if (row.DevId == sDevID)
                    {
                        return row;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 通过设备ID查找行;
        /// 因为传进来忽略通道类型
        /// </summary>
        /// <param name="sDevID"></param>
        /// <returns></returns>  
        public UpdateDevInfo LookForRow(byte btDevType, ushort sDevID)
        {
            // Returns the first row whose old device type, compared as a byte, and device ID both
            // match, or null.
            foreach (UpdateDevInfo row in ListUpgradeInfo)
            {
                if ((byte)row.OldDevType == btDevType
                     && row.DevId == sDevID)
                {
                    return row;
                }
            }
            return null;
        }

        /// <summary>
        /// 通过升级连接查找行
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        protected UpdateDevInfo LookForRow(Network.OnLine client)
        {
            foreach (UpdateDevInfo row in ListUpgradeInfo)
            {
                // The object casts force a reference comparison, so only the exact connection
                // instance matches. A miss is logged before null is returned.
                if ((object)row.ClientUpgrade == (object)client)
                {
                    return row;
                }
            }
            LogFile.LogErr("LookForRow By Client null");
            return null;
        }

        /// <summary>
        /// 获得表格所有打勾行
        /// </summary>
        public List<UpdateDevInfo> GetSelectRows()
        {
            // Builds a new list on every call, keeping list order, so callers may change it
            // without affecting ListUpgradeInfo.
            List<UpdateDevInfo> rows = new List<UpdateDevInfo>();
            foreach (UpdateDevInfo p in ListUpgradeInfo)
            {
                if (p.IsChecked)
                {
                    rows.Add(p);                  
                }
            }
            return rows;
        }

        /// <summary>
        /// 获取当前用户选中的设备在升级的数量;
        /// 3个状态
        /// </summary>
        /// <returns></returns>
        protected int GetUpgradingCount()
        {
            // Smooth, backup and recovery modes count a row as in progress when its status lies
            // strictly between Wait and Failed. Every other mode counts only rows in SendFile
            // status.
            int iUpgradingCount = 0;
            foreach (UpdateDevInfo row in GetSelectRows())
            {
                if (_type == Type.UpgradeSmooth||_type==Type.BackupData||_type==Type.Recovery)
                {
                    if (row.UpgradeStatus > UpdateZwjStatus.type.Wait
                        && row.UpgradeStatus < UpdateZwjStatus.type.Failed)
                    {
                        iUpgradingCount++;
                    }
                }
                else
                {
                    if (row.UpgradeStatus == UpdateZwjStatus.type.SendFile)
                    {
                        iUpgradingCount++;
                    }
                }
            }
            return iUpgradingCount;
        }

        /// <summary>
        /// 用户选择的表格行是否全部完成
        /// </summary>
        protected bool IsFinish()
        {
            // Relies on enum order: Failed and every status after it count as done. A single
            // checked row below Failed makes the result false.
            List<UpdateDevInfo> selectRows = GetSelectRows();
            bool bFinish = true;
            foreach (UpdateDevInfo row in selectRows)
            {
                if (row.UpgradeStatus < UpdateZwjStatus.type.Failed)
                {
                    bFinish = false;
                }
            }
            return bFinish;
        }

        /// <summary>
        /// 获取失败的行
        /// </summary>
        /// <returns></returns>
        public List<UpdateDevInfo> GetFailedRow()
        {
            // Only rows whose status is exactly Failed are returned. Statuses after Failed in the
            // enum are not included.
            List<UpdateDevInfo> failList = new List<UpdateDevInfo>();
            List<UpdateDevInfo> selectRows = GetSelectRows();
            if(null == selectRows || selectRows.Count <= 0)
            {
                return failList;
            }
            List<UpdateDevInfo> tempList = selectRows.FindAll(p => p.UpgradeStatus == UpdateZwjStatus.type.Failed);
            if(null != tempList || tempList.Count > 0)
            {
                failList.AddRange(tempList);
            }
            return failList;
        }

        /// <summary>
        /// 获取该设备所有的运行中通道
        /// </summary>
        /// <param name="row"></param>
        public void GetAllRunningChl(UpdateDevInfo row)
        {
            // Rebuilds the list from scratch on each call, taking only channels that are online
            // and whose work type is not close.
            row.ListAllMoveChl.Clear();
            if (null != row.OldDev)
            {
                List<Common.Channel> lstAllChl = Client.LookForChls(row.OldDevType, row.DevId);
                foreach (Common.Channel chl in lstAllChl)
                {
                    if (chl.IsOnline &&
                        chl.WorkTypee != Common.WorkType.type.close)
                    {
                        //通道复制替代(避免声明对象)
                        Common.Channel newChl=new Common.Channel();
                        // The server IP comes from the client rather than the source channel.
                        // Parallel sub-channels keep only their ChgCurrRange, so every other field
                        // of a sub-channel copy stays at its default.
                        newChl.SvrIP = _client.SvrIP;
                        newChl.DevType = chl.DevType;
                        newChl.DevID = chl.DevID;
                        newChl.UnitID = chl.UnitID;
                        newChl.ChlID = chl.ChlID;
                        newChl.RealChlID = chl.RealChlID;
                        newChl.ChgCurrRange = chl.ChgCurrRange;
                        foreach (Common.Channel subChl in chl.ParallChls)
                        {
                            Common.Channel newSubChl = new Common.Channel();
                            newSubChl.ChgCurrRange = subChl.ChgCurrRange;
                            newChl.ParallChls.Add(newSubChl);
                        }
                        row.ListAllMoveChl.Add(newChl);
                    }
                }
            }
        }



        /// <summary>
        /// 用户选择所有表格行开始升级
        /// </summary>
        public void StartUpgrade(string strUpgradeFilePath)
        {
            
            // Stores the path before validating it. UpgradeFile4SVer is then computed even for an
            // empty path, which gives ZWJ_4S_1X.
            _UpgradeFilePath = strUpgradeFilePath;

            UpgradeFile4SVer = GetZwjVerType(System.IO.Path.GetFileNameWithoutExtension(strUpgradeFilePath));

            List<UpdateDevInfo> selectRows = GetSelectRows();
            //上位机升级不用管控制板中位机
            if (Typee < Type.reserveWait)
            {
                //正在上传DF的不能升级中位机
                List<int> ctrlLightList = new List<int>();
                // Collects each selected device's ID once if its last DF entry is at most 60
                // seconds old. Any hit aborts the whole start, and the IDs are joined with '、'.
                // For example, devices 3 and 5 give "3、5".
                foreach (UpdateDevInfo row in selectRows)
                {
                    Common.Device dev = row.OldDev;
                    //选上的每一台中位机
                    if (null != dev && DicLastRecDf.ContainsKey(dev.DevUid))
                    {
                        if ((DateTime.Now - DicLastRecDf[dev.DevUid]).TotalSeconds <= 60)
                        {
                            if (!ctrlLightList.Contains(dev.DevID))
                            {
                                ctrlLightList.Add(dev.DevID);
                            }
                        }
                    }
                }
                if (ctrlLightList.Count > 0)
                {
                    string strCtrl = string.Empty;
                    for (int i = 0; i < ctrlLightList.Count; i++)
                    {
                        strCtrl += ctrlLightList[i] + "、";
                    }
                    throw new Exception(string.Format(Common.Resource.Resource1.dfUploading, strCtrl.TrimEnd('、')));
                }
            }

            //直接升级由TFTP服务器决定
            if (Typee ==Type.UpgradeDirect
                ||Typee==Type.UpgradeSmooth
                ||Typee==Type.reserve)
            {
                // The empty-path, missing-file and negative-range checks apply only to direct,
                // smooth and reserve modes. Backup and recovery start without a package file.
                if (string.IsNullOrWhiteSpace(strUpgradeFilePath))
                {
                    throw new Exception(Common.Resource.Resource.upgradeFilePathEmpty);
                }

                //文件名以这个名称，作为升级版本，放到临时目录
                if (false == File.Exists(strUpgradeFilePath))
                {
                    throw new Exception(Common.Resource.Resource.upgradeFileNotExist);
                }
                //获取要升级到的版本号，然后弹窗提示
                string strUpVer = Path.GetFileNameWithoutExtension(strUpgradeFilePath);
                // A throwaway Device carrying the target version reports whether that version
                // enables the negative range. Such a package is refused unless the client allows
                // the negative range.
                if (new Device() { ZwjVer = strUpVer }.EnableNegativeRange
                    && !Client.AllowNegativeRange)
                {
                    throw new Exception(Common.Resource.Resource.upgradeVerTip);
                }
            }

            //升级目录是临时，每次生成一样，加上用户名(以Guid生成)
            TftpDir = Common.StrChg.BufToStr16(Guid.NewGuid().ToByteArray(), false);
            // A new GUID, written as hex, names the directory on each call. Every start therefore
            // gets its own tree under ZwjUpgradeTempDir.
            TftpPath = Path.Combine( Common.BTS.ZwjUpgradeTempDir(), TftpDir);

            DirectoryInfo dirTFTP = new DirectoryInfo(TftpPath);
            dirTFTP.Create();

            foreach (UpdateDevInfo row in selectRows)
            {                
                // Each selected row gets a subfolder named by its device ID, giving the path
                // TftpPath/DevId. Two rows with the same ID share one folder.
                row.ZwjFileDir = Path.Combine(TftpPath, row.DevId.ToString());
                DirectoryInfo dir = new DirectoryInfo(row.ZwjFileDir);
                dir.Create();
            }
           
            NewUpgradeVer = Path.GetFileNameWithoutExtension(strUpgradeFilePath);
 
            
            // Any Type not listed here falls through to the direct upgrade. Smooth8X creates
            // _hisContinue before StartSmooth8X runs.
            if (Type.UpgradeDirect == Typee)
            {
                StartUpgradeDirect();
            }
            else if (Type.UpgradeSmooth == Typee)
            {
                StartUpgradeSmooth();
            }
            else if (Type.BackupData == Typee)
            {
                StartBackupData();
            }
            else if (Type.Recovery == Typee)
            {
                StartRecovery();
            }
            else if (Type.Smooth8X==Typee)
            {
                _hisContinue = new HisContinueMultLoading(_client);
                StartSmooth8X();
            }
            else
            {
                StartUpgradeDirect();
            }
        }

        /// <summary>
        /// 开始升级直接升级，不设置倒计时。
        /// </summary>
        private void StartUpgradeDirect()
        {
            // Resets the countdown and hands over to the bool overload of StartUpgrade.
            Count = 10;
            StartUpgrade(true);
        }
        private void StartUpgradeSmooth()
        {
            Count = 10;
            // The countdown is reset even when this early return is taken.
            if (IsRunningUpdate) return;

            if (false == Client.Connected)
            {
                throw new Exception(Common.Resource.Resource.noConnectSvr);
            }

            List<UpdateDevInfo> listUpgradeInfo = GetSelectRows();
            if (listUpgradeInfo.Count <= 0)
            {
                throw new Exception(Common.Resource.Resource.notSelectZwj);
            }
            // Records each selected row's running channels before the worker thread starts, so the
            // thread sees the channel state as it was at start time.
            foreach (UpdateDevInfo row in listUpgradeInfo)
            {
                GetAllRunningChl(row);
            }

            System.Threading.Thread thread = new System.Threading.Thread(
                      new ParameterizedThreadStart(RunLoadUpgradeFileThread));
            // A background thread does not keep the process alive. Exceptions in
            // RunLoadUpgradeFileThread are not seen by this caller, which has already returned.
            thread.IsBackground = true;
            thread.Start(_UpgradeFilePath);//  开始升级线程
        }
        

        private Thread _threadTimer;
        private HisContinueMultLoading _hisContinue;
        /// <summary>
        /// Native entry point using cdecl with three pointer arguments: zip path, target version
        /// and save path. The caller must pass unmanaged buffers, and the integer it returns is the
        /// only result.
        /// </summary>
        [DllImport("CrossUpgradeTool.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CrossUpgrade")]
        private static extern int CrossUpgrade(IntPtr inZipPath, IntPtr inTargetVersion, IntPtr inSaveTargetPath);


        #region 8X平滑升级
        private const int SIZE_ES_HEAD = 100;
        private const byte ES_VER1    = 1;
        #endregion
    }
}
