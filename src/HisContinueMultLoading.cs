/*
 * Prepares and runs a batch "historical continuation" of tests, one TaskItem per channel.
 * InitAllTask fills each task in turn with its test ID, step data, ES buffer and last data record,
 * taken from the NDC file or from the files of earlier migrations, and writes the first problem it
 * finds into LoadErrCode. RunAllTask then sends one continuation command through the Client for
 * each task that has no load error. It polls the task status, which Iclient_OnLineMsg updates by
 * matching the GlobalCmdIndex of success or failure messages. Initialisation must come before
 * RunAllTask, both block the calling thread with sleeps, and Dispose unhooks the message handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Network;
using System.Threading;
using Tuple4 = System.Tuple<Common.Channel, uint, uint, byte[]>;
using TupleChlTestID = System.Tuple<Common.Channel, uint>;
using NdcEs = System.Tuple<Common.Ndc.NdcFile, uint, Common.Channel>;
using Common.Ndc;

namespace Upgrade
{
    public class HisContinueMultLoading
    {
        /// <summary>
        /// Per-channel state for one continuation, carried from InitSingleChl into RunSingleTask.
        /// It is also handed to StepHelper.GetStep as an IStepDownloadStepGuidFile, and its
        /// RefreshDisplayStep flag is what InitSingleChl waits on.
        /// </summary>
        public class TaskItem : IStepDownloadStepGuidFile
        {
            private string _startTime = string.Empty;
            private string _errLoadCode = string.Empty;

            public TaskItem(Common.Channel chl)
            {
                _chl = chl;
            }
            /// <summary>
            /// 通道
            /// </summary>
            private Channel _chl;
            public Channel Chl
            {
                get
                {
                    return _chl;
                }
            }
            private Channel _chlHis;
            /// <summary>
            /// 目标迁移前的通道
            /// </summary>
            public Channel HisChl 
            {
                get
                {
                    // Falls back to the current channel when no pre-migration channel was set, so
                    // callers can use HisChl without a null check.
                    if (_chlHis != null)
                    {
                        return _chlHis;
                    }

                    return _chl;
                }
                set
                {
                    _chlHis = value;
                }
            }
            /// <summary>
            /// 当前测试ID
            /// </summary>
            private uint _currTestID;
            public uint CurrTestID 
            {
                get
                {
                    return _currTestID;
                }
                set 
                {
                    _currTestID = value;
                }
            }

            private uint _HisTestID;
            public uint HisTestID
            {
                get
                {
                    // Zero means "not set", so the current test ID is returned instead; a
                    // continuation with no migration therefore uses the same channel and test ID
                    // on both sides.
                    if (_HisTestID != 0)
                    {
                        return _HisTestID;
                    }

                    return _currTestID;
                }
                set
                {
                    _HisTestID = value;
                }
            }
            /// <summary>
            /// 当前工步序号
            /// </summary>
            private int _stepIndex;
            public int StepIndex
            {
                get
                {
                    return _stepIndex;
                }
                set
                {
                    _stepIndex = value;
                }
            }
            /// <summary>
            /// 开始时间
            /// </summary>
            public String StartTime
            {
                get
                {
                    return _startTime;
                }
                set
                {
                    _startTime = value;
                }
            }
            /// <summary>
            /// 当前ES文件数据，从数据库或者NDC文件中读取
            /// </summary>
            private byte[] _esBuf;
            public byte[] EsBuf
            {
                get
                {
                    return _esBuf;
                }
                set
                {
                    _esBuf = value;
                }
            }
            /// <summary>
            /// ES对应的最后一条数据
            /// </summary>
            private NdcFile _ndcLast;
            public NdcFile NdcLast
            {
                get
                {
                    return _ndcLast;
                }
                set
                {
                    _ndcLast = value;
                }
            }
            /// <summary>
            /// 在迁移前通道中的最大序号
            /// </summary>
            private uint _maxSeqID;
            public uint MaxSeqID
            {
                get
                {
                    return _maxSeqID;
                }
                set
                {
                    _maxSeqID = value;
                }
            }
            /// <summary>
            /// 迁移NDC文件中log数据条数
            /// </summary>
            private uint _logCount;
            public uint LogCount
            {
                get
                {
                    return _logCount;
                }
                set
                {
                    _logCount = value;
                }
            }
            /// <summary>
            /// 迁移NDC文件中最后一条数据的的RunIndex
            /// </summary>
            private uint _runIndex;
            public uint RunIndex
            {
                get
                {
                    return _runIndex;
                }
                set
                {
                    _runIndex = value;
                }
            }

            private uint _freeCount;
            /// <summary>
            /// 辅助通道个数
            /// </summary>
            public uint FreeCount
            {
                get
                {
                    return _freeCount;
                }
                set
                {
                    _freeCount = value;
                }
            }

            /// <summary>
            ///当前任务的工步信息
            /// </summary>
            private Step _step;
            public Step Step
            {
                get
                {
                    return _step;
                }
                set
                {
                    _step = value;
                }
            }

            /// <summary>
            /// Set directly by LoadSimAndGuidFile or later by GuidManager_DownloadFinish;
            /// LoadSimAndGuidFile polls it.
            /// </summary>
            private Boolean _loadSimFinished;
            public Boolean LoadSimFinished
            {
                get
                {
                    return _loadSimFinished;
                }
                set
                {
                    _loadSimFinished = value;
                }
            }
            public Boolean LoadGuidFileFinished { get; private set; }
            /// <summary>
            /// The argument is ignored; the only effect is to release the 10-second wait loop in
            /// InitSingleChl.
            /// </summary>
            public void RefreshDisplayStep(object step)
            {
                this.LoadGuidFileFinished = true;
            }

            /// <summary>
            /// A non-empty value makes RunSingleTask skip the task, leaving its status at Wait.
            /// </summary>
            public String LoadErrCode
            {
                get
                {
                    return _errLoadCode;
                }

                set
                {
                    _errLoadCode = value;
                }
            }

            /// <summary>
            /// Returned by SendHisContinue and compared against NetEvent.GlobalCmdIndex to route
            /// replies; stays 0 until the command is sent.
            /// </summary>
            public uint GlobalCmdIndex { get; set; } 

            /// <summary>
            /// Declaration order matters: code compares with &gt;= Finished to mean a terminal
            /// state (Finished, Failed, TimeOut) and with &lt; Finished to mean Wait or Running.
            /// </summary>
            public enum Status
            {
                Wait,
                Running,
                Finished,
                Failed,
                TimeOut
            }
            
            private Status _status;
            public Status ContinueStatus
            {
                get
                {
                    return _status;
                }
                set
                {
                    _status = value;                    
                }
            }

            public String StatusStr
            {
                get
                {
                    // Maps the status to a localised resource string; an undefined enum value
                    // gives an empty string.
                    switch (this._status)
                    {
                        case Status.Wait:
                            return Common.Resource.Resource.wait;
                        case Status.Running:
                            return Common.Resource.Resource.continueing;
                        case Status.Failed:
                            return Common.Resource.Resource.failed;
                        case Status.Finished:
                            return Common.Resource.Resource.finish;
                        case Status.TimeOut:
                            return Common.Resource.Resource.TimeOut;
                        default:
                            return "";
                    }
                }
            }

            public override string ToString()
            {
                return _chl.ToString(false);
            }
        }
        /// <summary>
        /// 接续任务列表
        /// </summary>
        private List<TaskItem> _listTask = new List<TaskItem>();
        /// <summary>
        /// Returns the live list, not a copy, so changes made by callers are seen by the init and
        /// run loops.
        /// </summary>
        public List<TaskItem> ListTask
        {
            get
            {
                return _listTask;
            }
        }

        private SysConfigParam _sysConfig;
        private IClient _iclient;
        /// <summary>
        /// Normal mode: tasks start with only a channel and CurrTestID 0, so InitSingleChl reads
        /// the current test ID from the database and runs every channel check.
        /// </summary>
        public HisContinueMultLoading(SysConfigParam sysConfig, IClient iclient, List<Channel> listChl)
        {
            _isUpgradeMove = false;
            _sysConfig = sysConfig;
            _iclient = iclient;
            // Replies can only be tracked when the client is the concrete Client type; with
            // another IClient no status messages arrive, and RunAllTask refuses to run.
            if (iclient is Client)
            {
                ((Client)iclient).OnLineMsg += Iclient_OnLineMsg;
            }

            foreach (var item in listChl)
            {
                _listTask.Add(new TaskItem(item));
            }
        }

        /// <summary>
        /// Upgrade-migration mode: no config and no tasks, so tasks must be added through
        /// InitAllTask(List&lt;Tuple4&gt;). With _sysConfig null, the language check is skipped and
        /// continue-with-time stays false.
        /// </summary>
        public HisContinueMultLoading(IClient iclient)
        {
            _isUpgradeMove = true;
            _iclient = iclient;
            if (iclient is Client)
            {
                ((Client)iclient).OnLineMsg += Iclient_OnLineMsg;
            }            
        }

        /// <summary>
        /// Must be called when done so this object stops receiving OnLineMsg callbacks.
        /// </summary>
        public void Dispose()
        {
            if (_iclient is Client)
            {
                ((Client)_iclient).OnLineMsg -= Iclient_OnLineMsg;
            }
        }
        
        /// <summary>
        /// 当单个通道任务状态发生变化的时候发生
        /// </summary>
        public event EventHandler OnRefreshStatus;

        /// <summary>
        /// 根据任务信息(通道,测试ID..)表初始化ListTask
        /// </summary>
        /// <param name="listChl"></param>
        public void InitAllTask(List<Tuple4> listChl)
        {
            // Item1 is the channel, Item2 the test ID, Item3 the step index and Item4 the ES
            // buffer. In upgrade mode LoadEsInfo keeps this buffer and step index instead of
            // reading them from the NDC file.
            foreach (var item in listChl)
            {
                var t = new TaskItem(item.Item1);                
                t.CurrTestID = item.Item2;
                t.StepIndex = (int)item.Item3;
                t.EsBuf = item.Item4;
                // HisChl is set to a new copy of the channel with TestID filled in; it may still
                // be replaced by a migrated channel in InitSingleChl.
                t.HisChl = new Channel()
                {
                    SvrIP = item.Item1.SvrIP,
                    DevType = item.Item1.DevType,
                    DevID = item.Item1.DevID,
                    UnitID = item.Item1.UnitID,
                    ChlID = item.Item1.ChlID,
                    TestID = t.CurrTestID,
                };

                _listTask.Add(t);
            }

            // Initialises every task in the list, including any that were already there before
            // this call.
            InitAllTask();
        }
        /// <summary>
        /// Tasks are initialised one after another on the caller's thread, raising OnRefreshStatus
        /// after each; one task can block for about 10 s on the guid file plus up to 100 s on the
        /// sim files.
        /// </summary>
        public void InitAllTask()
        {
            foreach (var item in _listTask)
            {
                InitSingleChl(item);
                if (OnRefreshStatus != null)
                {
                    OnRefreshStatus(this, new EventArgs());
                }
            }
        }
        /// <summary>
        /// Runs the checks in order; most failures set LoadErrCode and return at once, but a few
        /// (no step data, NDC open failure, adapter map mismatch) only set it. In those cases later
        /// steps still run, and a later error can replace the code. The finally block always closes
        /// the main NDC file.
        /// </summary>
        private void InitSingleChl(TaskItem task)
        {
            NdcFile ndc = null;
            try
            {
                /*
                 * 单通道:没有指定历史chl,当前测试ID,历史测试ID
                 * 相同型号不同通道:没有指定当前测试ID,历史测试ID
                 * 不同型号:没有指定当前测试ID,历史测试ID, 但工步数量必须相同
                 * 分组,分策略,分源量程迁移
                 * 容量通道
                 * ES文件在Log中
                 * sim eaut校正测试
                 * 重新加载对应ES中序号failed
                 */

                if (task.CurrTestID == 0)
                {
                    // Tasks built by the first constructor arrive with 0 here, so the current test
                    // ID is read from the database; a second 0 means no test was found.
                    task.CurrTestID = MySql.GetCurrTestID(task.Chl);
                }

                if (task.CurrTestID == 0)
                {
                    task.LoadErrCode = Common.Resource.Resource.getTestInfoFailed;
                    return;
                }

                // Database start time; replaced below by the time of the first NDC record when
                // that record is readable.
                task.StartTime = MySql.GetStartTime(task.Chl, task.CurrTestID);

                List<TupleChlTestID> listMoveChl = new List<TupleChlTestID>();
                // All online, calibration, lock, device-type, language, range, aux and parallel
                // checks, and the migration lookup, happen only outside upgrade mode.
                if (!_isUpgradeMove)
                {
                    if (!task.Chl.IsOnline)
                    {
                        task.LoadErrCode = Common.Resource.Resource.chlOffline;
                        return;
                    }

                    if (!task.Chl.IsAuxOnline)
                    {
                        task.LoadErrCode = Common.Resource.Resource.auxChlOffline;
                        return;
                    }

                    if (task.Chl.IsCaling)
                    {
                        task.LoadErrCode = Common.Resource.Resource.caliing;
                        return;
                    }

                    if (task.Chl.Locked)
                    {
                        task.LoadErrCode = Common.Resource.Resource.chlLocked;
                        return;
                    }

                    if (DevType.Is9S(task.Chl.DevType))
                    {
                        task.LoadErrCode = Common.Resource.Resource.Ts_X_Is_Not_Support;
                        return;
                    }

                    // Relies on the ordering of DevType.TYPE: any type declared before DevBTS4000
                    // is rejected.
                    if (task.Chl.DevType < DevType.TYPE.DevBTS4000)
                    {
                        task.LoadErrCode = Common.Resource.Resource.pleaseUpdateZwj;
                        return;
                    }

                    if (!WorkType.AllowHisContinue(task.Chl.WorkTypee))
                    {
                        task.LoadErrCode = Common.Resource.Resource.workTypeCanNotContinue;
                        return;
                    }

                    if (_sysConfig != null)
                    {
                        if (!IsLanguageValid(_iclient, task.Chl, _sysConfig.Language))
                        {
                            task.LoadErrCode = Common.Resource.Resource.noLanguagePopedom;
                            return;
                        }
                    }

                    // A copy of the channel that carries the test ID, so GetChlRange fills in the
                    // range, aux and parallel setup that was recorded for that historical test.
                    Channel hisChl = new Channel()
                    {
                        SvrIP = task.Chl.SvrIP,
                        DevType = task.Chl.DevType,
                        DevID = task.Chl.DevID,
                        UnitID = task.Chl.UnitID,
                        ChlID = task.Chl.ChlID,
                        TestID = task.CurrTestID,
                    };

                    //历史测试Chl信息
                    MySql.GetChlRange(hisChl.SvrIP, hisChl);
                    if (hisChl.ChgCurrRange != task.Chl.ChgCurrRange)
                    {
                        task.LoadErrCode = Common.Resource.Resource.rangeDiff;
                        return;
                    }

                    if (hisChl.ListAuxChl.Count > 0 || task.Chl.ListAuxChl.Count > 0)
                    {
                        //通道列表中只存了主辅通道信息
                        var listMain = task.Chl.ListAuxChl.Where(table => table.ChlType < ChlType.TYPE.Parall_V);
                        if (hisChl.ListAuxChl.Count != listMain.Count())
                        {
                            task.LoadErrCode = Common.Resource.Resource.auxNotSame;
                            return;
                        }
                    }
                    
                    // The parallel channel counts must match whenever either side has any.
                    if ((hisChl.ParallChls.Count > 0 || task.Chl.ParallChls.Count > 0))
                    {
                        if(hisChl.ParallChls.Count != task.Chl.ParallChls.Count)
                        {
                            task.LoadErrCode = Common.Resource.Resource.paralChlNotSame;
                            return;
                        }
                    }
                }

                // The task is passed in, and the loop below waits for its LoadGuidFileFinished
                // flag, which only RefreshDisplayStep sets.
                task.Step = StepHelper.GetStep(task.Chl, task.Chl.SvrIP, false, task);

                if (task.Step.ListStep.Count <= 0)
                {
                    // Does not return here, so the guid wait and the rest of the checks still run.
                    task.LoadErrCode = Common.Resource.Resource.loadStepDataFailed;
                }

                // Polls 200 times at 50 ms, so it gives up after about 10 s.
                for (int i = 0; i < 2 * 100; i++)
                {
                    Thread.Sleep(50);
                    if (task.LoadGuidFileFinished)
                    {
                        break;
                    }
                }

                if (!task.LoadGuidFileFinished)
                {
                    task.LoadErrCode = Common.Resource.Resource.loadFileTimeOut;
                    return;
                }

                // May block for up to 100 s and may set loadFileTimeOut; that result is not
                // checked here, so loading goes on.
                LoadSimAndGuidFile(task);

                if (task.Step != null)
                {
                    task.Step.XmlInfo = MySql.GetXmlInfoFromSql(task.Chl.SvrIP, (byte)task.Chl.DevType, task.Chl.DevID, task.Chl.UnitID, task.Chl.ChlID, 0, 0);
                }
                ndc = new NdcFile();
                // Main NDC file of the current test; files from earlier migrations are attached to
                // it next.
                ndc.FilePathMain = MySql.GetNdcPath(task.Chl, task.CurrTestID);
      
                
                if (!_isUpgradeMove)
                {
                    // Each migration entry pairs a channel with a number that is stored as Item2
                    // of NdcEs. Entries whose NDC path is empty are logged but still added, so
                    // index i in ndc.ListMoveNdcFile always matches index i in listMoveChl, which
                    // the search below depends on.
                    listMoveChl = MySql.GetMoveChl(task.Chl, task.CurrTestID);
                    foreach (var item in listMoveChl)
                    {
                        Channel chl = item.Item1;
                        NdcFile ndcTemp = new NdcFile();
                        ndcTemp.FilePathMain = MySql.GetNdcPath(chl.SvrIP, (byte)chl.DevType, chl.DevID, chl.UnitID, chl.ChlID, chl.TestID);
                        if (String.IsNullOrWhiteSpace(ndcTemp.FilePathMain))
                        {
                            LogFile.LogErr(string.Format("{0}-{1}查找NDC文件失败", chl.ToString(), chl.TestID));
                        }
                        ndc.ListMoveNdcFile.Add(new NdcEs(ndcTemp, item.Item2, chl));
                    }
                }
                
                if (ndc.OpenFile(true, false))
                {
                    // The first record supplies the real start time when it is readable.
                    ndc.Seek(0, NdcFile.SEEK_FIRST);//倒着从正面开始查找ES

                    if (ndc.IsOK())
                    {
                        task.StartTime = ndc.ATime().ToString("yyyy-MM-dd HH:mm:ss");

                    }
                    
                    // Moves to the last record, so IsOK shows whether the newest data is in the
                    // main file.
                    ndc.Seek(0, ndc.DataCount());

                    if (ndc.EsStepIndex > 0 && ndc.IsOK())
                    {                        
                        LoadEsInfo(task, ndc);//数据库中系统ES文件                        
                    }
                    else
                    {
                        //从迁移后的文件中查找Es信息
                        //比如到迁移了10次
                        //第10次作为主文件,9个移动文件
                        //1-10次NDC文件中都可能搜到ES文件
                        //先从第10次查找
                        //如果在第10次查找到了剩余4个工步,再从第9次迁移文件中查找            
                        LogFile.LogHit(string.Format("测试{0}-{1}读取ES文件工步序号为{2},最后一条数据是否在最后一次迁移NDC文件:{3}",
                            task.Chl.ToString(), task.CurrTestID, ndc.EsStepIndex, ndc.IsOK()));
                        // Walks the migration files from newest to oldest and takes the first one
                        // that holds an ES record. An entry is used only when it is the oldest or
                        // when its Item2 differs from that of the entry before it. Example: Item2
                        // values [5,7,7] with ES records at indexes 1 and 2: index 2 is passed
                        // over (7 equals 7) and index 1 is used (7 differs from 5).
                        for (int i = ndc.ListMoveNdcFile.Count - 1; i >= 0; i--)
                        {
                            if (ndc.ListMoveNdcFile[i].Item1.EsStepIndex > 0)
                            {
                                if (i == 0 || ndc.ListMoveNdcFile[i].Item2 != ndc.ListMoveNdcFile[i - 1].Item2)
                                {
                                    LogFile.LogHit(string.Format("从迁移文件{0}中读取ES文件", ndc.ListMoveNdcFile[i].Item1.FullFilePathMain));                                                                       
                                    LoadEsInfo(task, ndc.ListMoveNdcFile[i].Item1);
                                    // Continuation then runs from the migrated channel; its test
                                    // ID comes from the database, and 0 there is a hard failure.
                                    task.HisChl = listMoveChl[i].Item1;
                                    task.HisTestID = MySql.GetCurrTestID(task.HisChl);
                                    if(task.HisTestID != 0)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        task.LoadErrCode = Common.Resource.Resource.getTestInfoFailed;
                                        return;
                                    }
                                }
                            }
                        }
                        
                    }
                    // Covers both a failed read and a search that found no migration file with an
                    // ES record.
                    if (task.EsBuf == null)
                    {
                        task.LoadErrCode = Common.Resource.Resource.EsDataFailed;
                        return;
                    }
                }
                else
                {
                    // Open failure: the NDC error becomes the load error, but the adapter check
                    // below still runs.
                    LogFile.LogErr(string.Format("打开NDC文件失败:{0}", ndc.ErrCode));
                    task.LoadErrCode = ndc.ErrCode;
                }

                // Adapter validation runs only when the step XML names an adapter and the stored
                // mapping has values. The device must have a Zdjb or Wajb adapter, a GUID matching
                // the step's, and a current mapping whose signals equal the step's.
                if (task.Step.XmlInfo != null && !String.IsNullOrWhiteSpace(task.Step.XmlInfo.AdapterXmlInfo))
                {
                    AdapterInfo info = XmlAdapter.GetAdapterInfoFromXmlStr(task.Step.XmlInfo.AdapterXmlInfo);
                    AdapterRtDf afp = XmlStep.LoadStepAdapterRtDf(task.Step.XmlInfo.AdapterMapXmlInfo);

                    Device dev = _iclient.LookForDev(task.Chl.DevType, task.Chl.DevID);

                    if (info != null && afp != null && afp.HasValue())
                    {
                        if (dev.AdapterType != DevType.AdapterTypes.Zdjb && dev.AdapterType != DevType.AdapterTypes.Wajb)
                        {
                            task.LoadErrCode = string.Format(Common.Resource.Resource1.ChlNoConnectConvertor, task.Chl.ToString(false));

                            return;
                        }
                        if (dev.AdapterGuid == null || dev.AdapterGuid.Count <= 0)
                        {
                            task.LoadErrCode = string.Format(Common.Resource.Resource1.ChlAdapterGuidEmpty, task.Chl.ToString(false));
                            return;
                        }
                        // The Guid(byte[]) constructor needs exactly 16 bytes; any other length
                        // throws, and the catch below turns that into LoadErrCode.
                        if (new Guid(dev.AdapterGuid.ToArray()).ToString() != info.GUID)
                        { 
                            task.LoadErrCode = string.Format(Common.Resource.Resource1.StepZwjGuid, task.Chl.ToString(false));
                            return;
                        }
                        AdapterRtDf currRtDf = null;
                        // The mapping the channel holds now is preferred; the database mapping is
                        // used only when the channel has none.
                        if (task.Chl.AdapterRt != null && task.Chl.AdapterRt.HasValue())
                        {
                            currRtDf = task.Chl.AdapterRt;
                        }
                        if (currRtDf == null)
                        {
                            var item = MySql.GetAdapterMap(_iclient.SvrIP, task.Chl);
                            if (item != null && item.HasValue())
                            {
                                currRtDf = new AdapterRtDf(1, item);
                            }
                        }
                        if (currRtDf == null || !currRtDf.SignalEquals(afp))
                        {
                            task.LoadErrCode = string.Format(Common.Resource.Resource1.ChlAdapterMapUnequal, task.Chl.ToString(false));
                        }   
                    }
                }                
            }
            catch (Exception ex)
            {
                LogFile.LogErr(ex.ToString());
                // Any exception ends initialisation for this task; its message becomes the error
                // code, so the task is skipped at run time.
                task.LoadErrCode = ex.Message;
            }
            finally
            {                         
                if (ndc != null)
                {
                    ndc.CloseFile();
                }
            }
        }        

        /// <summary>
        /// Returns false in only one case: the configured language is neither Chinese nor English,
        /// and the device reports Chinese for the group that contains the channel. Every other
        /// case, including missing client, device or language data, returns true.
        /// </summary>
        public bool IsLanguageValid(IClient client, Channel currChl, SysConfigParam.Language_Tpye languange)
        {
            if (DevType.Is9S(currChl.DevType))
            {
                return true;
            }

            if (client == null || currChl == null)
            {
                return true;
            }

            if (!currChl.IsOnline)
            {
                return true;
            }

            if (languange == SysConfigParam.Language_Tpye.Chinese || languange == SysConfigParam.Language_Tpye.English)
            {
                return true;
            }

            Device devInfo = client.LookForDev(currChl.DevType, currChl.DevID);
            if (devInfo == null)
            {
                return true;
            }

            // Channels are grouped by eight: RealChlID 0–7 gives index 0, and RealChlID 13 gives
            // 13 / 8 = 1.
            int xwjIndex = currChl.RealChlID / 8;
            if (!devInfo.XwjLanguage.ContainsKey(xwjIndex))
            {
                return true;
            }
            if (devInfo.XwjLanguage[xwjIndex] == SysConfigParam.Language_Tpye.Chinese)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 电压校准数据
        /// 辅助通道ES,NDC文件
        /// </summary>
        /// <param name="task"></param>
        private void LoadSimAndGuidFile(TaskItem task)
        {
            // With no XML step info, a download manager is started for the pre-migration channel
            // and test, and its DownloadFinish handler loads the sim files and sets the flag.
            // Otherwise the sim files for eaut steps are loaded here and the flag is set at once.
            // Either way the loop below waits on LoadSimFinished.
            if (!task.Step.HasXmlInfo())
            {
                DownloadStepGuidFileManager guidManager = new DownloadStepGuidFileManager(task.Step, task.HisChl, null, task.HisTestID);

                guidManager.ParentClient = _iclient;

                // The handler is attached before the download starts, so the finish event cannot
                // be missed.
                guidManager.DownloadFinish += GuidManager_DownloadFinish;
                
                guidManager.RunDownLoadStepCnd();

            }
            else
            {
                foreach (var item in task.Step.ListStep)
                {
                    if (item.StepTypee == StepType.type.eaut)
                    {
                        SimFile.LoadSimFile(item.Limit.simStep);
                    }
                }
                task.LoadSimFinished = true;
            }

            // Polls 1000 times at 100 ms, so it waits at most about 100 s.
            for (int i = 0; i < 10 * 100; i++)
            {
                //找到了并且有记录到sim文件
                if (task.LoadSimFinished)
                {
                    return;
                }
                Thread.Sleep(100);
            }

            // Reached only when the flag never became true, for example when no task's HisChl
            // matched the channel in GuidManager_DownloadFinish.
            task.LoadErrCode = Common.Resource.Resource.loadFileTimeOut;
        }        
        /// <summary>
        /// Finds the last data record that belongs to the ES step, along with its RunIndex and
        /// sequence number. In upgrade mode it keeps the ES buffer and step index supplied through
        /// InitAllTask instead of reading them from this file. The last record is tried first;
        /// otherwise step statistics for this file alone are searched. If no record is found, the
        /// task gets lastDfFailed.
        /// </summary>
        private void LoadEsInfo(TaskItem task, NdcFile ndc)
        {
            if (!_isUpgradeMove)
            {
                task.EsBuf = ndc.ReadEs();
                task.StepIndex = (int)ndc.EsStepIndex;
            }
            
            if (task.EsBuf == null)
            {
                task.LoadErrCode = Common.Resource.Resource.EsDataFailed;
                return;
            }            

            NdcFile lastDf = null;
            
            ndc.Seek(0, ndc.DataCount());
            // Simple case: the newest record already lies in the ES step, so it is cloned as the
            // continuation point.
            if (ndc.IsOK() && ndc.StepIndex() == ndc.EsStepIndex)
            {
                lastDf = ndc.CloneCurrData();
                task.RunIndex = ndc.RunIndex();
                task.MaxSeqID = ndc.SeqID();
            }
            if (lastDf == null)
            {
                LogFile.LogHit(string.Format("文件{0}DF数据最大工步序号:{1}，ES文件工步序号:{2}", 
                    ndc.FullFilePathMain,
                    ndc.StepIndex(), 
                    ndc.EsStepIndex));
                NdcFile.CycleStatisticsCnd cnd = new NdcFile.CycleStatisticsCnd();
                cnd.LoadMoveNdc = false;
                // LoadMoveNdc is false, so the statistics cover only this file.
                var listCycle = ndc.StepStatisticsEx(cnd);
                if (listCycle.Count > 0)
                {
                    // ES step beyond the last step with data: NdcLast becomes an empty NdcFile and
                    // MaxSeqID the last step's end sequence; RunIndex is not set in this branch.
                    // Example: steps with StepIndexInZwj [1,3,6] and ES step 8 make 8 > 6 true.
                    if (ndc.EsStepIndex > listCycle[listCycle.Count - 1].StepIndexInZwj)
                    {
                        lastDf = new NdcFile();
                        task.MaxSeqID = listCycle[listCycle.Count - 1].EndSeqID;
                        LogFile.LogHit(string.Format("文件{0}工步{1}对应中位机上传工步序号:{2}，ES文件工步序号:{3}", ndc.FullFilePathMain, listCycle.Count, listCycle[listCycle.Count-1].StepIndexInZwj, ndc.EsStepIndex));
                    }
                    else
                    {
                        // Takes the newest step whose StepIndexInZwj is not above the ES step and
                        // clones its final record. Example: [1,3,6] with ES step 4 stops at k=1
                        // (3), then seeks to that step's EndSeqID.
                        for (int k = listCycle.Count - 1; k >= 0; k--)
                        {
                            if (ndc.EsStepIndex >= listCycle[k].StepIndexInZwj)
                            {
                                LogFile.LogHit(string.Format("文件{0}工步{1}对应中位机上传工步序号:{2}，ES文件工步序号:{3}",
                                    ndc.FullFilePathMain,
                                    k +1,
                                    listCycle[k].StepIndexInZwj,
                                    ndc.EsStepIndex));
                                ndc.Seek(0, listCycle[k].EndSeqID);
                                lastDf = ndc.CloneCurrData();                                
                                task.RunIndex = ndc.RunIndex();
                                task.MaxSeqID = ndc.SeqID();
                                break;
                            }
                        }
                    }
                }             
            }
            task.NdcLast = lastDf;
            if (task.NdcLast == null)
            {
                LogFile.LogErr(string.Format("文件{0}获取ES文件所在工步数据失败,ES文件所在工步序号:{1}", ndc.FullFilePathMain, ndc.EsStepIndex));
                task.LoadErrCode = Common.Resource.Resource.lastDfFailed;
                return;
            }            
            // Counts of records stored with the log key and the free key in this file, passed on
            // to SendHisContinue.
            task.LogCount = ndc.DataCountWithoutMove(AuxKey.GetLogKey());
            task.FreeCount = ndc.DataCountWithoutMove(AuxKey.GetFreeKey());
        }

        /// <summary>
        /// Loads the sim files for eaut steps of the downloaded step data, then flags the first
        /// task whose HisChl equals the manager's channel. If no task matches, nothing is flagged
        /// and LoadSimAndGuidFile waits until its timeout.
        /// </summary>
        private void GuidManager_DownloadFinish(object sender, EventArgs e)
        {
            var guidManager = sender as DownloadStepGuidFileManager;
            if (guidManager == null)
            {
                return;
            }

            if (guidManager.ParentClient == null)
            {
                return;
            }

            foreach (var item in guidManager.Step.ListStep)
            {
                if (item.StepTypee == StepType.type.eaut)
                {
                    SimFile.LoadSimFile(item.Limit.simStep);
                }
            }
            var t = _listTask.Where(
                table =>
                {
                return table.HisChl == guidManager.Chl;
                 });
            if (t.Count() > 0)
            {
                t.First().LoadSimFinished = true;
            }
        }


        /// <summary>
        /// True only while RunAllTask is executing; reset in its finally block, even when an
        /// exception escapes.
        /// </summary>
        private bool _isRunning;
        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }
        }
        /// <summary>
        /// Chosen by the constructor used; true selects the upgrade-migration path.
        /// </summary>
        private bool _isUpgradeMove;
        /// <summary>
        /// Passed straight through to SendHisContinue.
        /// </summary>
        public bool IsTestRecover { get; set; }
        /// <summary>
        /// Runs the tasks one at a time; each can block for up to 300 s waiting for a reply. With a
        /// non-Client client it logs and returns without touching any task.
        /// </summary>
        public void RunAllTask()
        {
            try
            {
                _isRunning = true;
                if (!(_iclient is Client))
                {
                    LogFile.LogErr("_iclient 类型错误");
                    return;
                }
                foreach (var item in _listTask)
                {
                    RunSingleTask(item);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _isRunning = false;
            }
        }

        /// <summary>
        /// Skips 9-series devices (marked Failed) and any task with a load error (left at Wait).
        /// Otherwise it sends the continuation under a new test ID and waits for the reply handlers
        /// to set a terminal status.
        /// </summary>
        private void RunSingleTask(TaskItem task)
        {
            try
            {
                if (DevType.Is9S(task.Chl.DevType))
                {
                    LogFile.LogErr(string.Format("接续任务{0}-{1},暂不支持9系列", task.Chl.ToString(), task.CurrTestID));
                    task.ContinueStatus = TaskItem.Status.Failed;
                    return;
                }

                if (!String.IsNullOrWhiteSpace(task.LoadErrCode))
                {
                    return;
                }

                // The new test ID is one above the device's current maximum, e.g. 120 gives 121.
                uint newTestID = MySql.GetMaxTestID(task.Chl.SvrIP, task.Chl.DevType, task.Chl.DevID) + 1;

                LogFile.LogHit(string.Format("批量历史接续测试{0}-{1},新测试ID:{2}",
                    task.Chl.ToString(),
                    task.CurrTestID,
                    newTestID));

                // Continuation from another channel or test, i.e. from data before a migration, is
                // only logged here.
                if (!(task.Chl.DevID == task.HisChl.DevID
                    && task.Chl.UnitID == task.HisChl.UnitID
                    && task.Chl.ChlID == task.HisChl.ChlID
                    && task.CurrTestID == task.HisTestID))
                {                    
                    LogFile.LogHit(string.Format("从迁移前测试{0}-{1}进行历史数据接续", task.HisChl, task.HisTestID));
                }
                else
                {
                    LogFile.LogDebug("当前通道历史接续");
                    // In upgrade mode the source must differ from the current channel and test;
                    // continuing from the same one is treated as a failure.
                    if (_isUpgradeMove)
                    {
                        task.ContinueStatus = TaskItem.Status.Failed;
                        LogFile.LogErr(string.Format("逻辑错误，升级历史数据接续通道信息错误"));
                        return;
                    }
                }


                // Set before sending so OnHiscontinueFailed, which changes only non-terminal
                // states, can still mark the task Failed.
                task.ContinueStatus = TaskItem.Status.Running;

                bool isContinueWithTime = false;
                if (_sysConfig != null)
                {
                    isContinueWithTime = _sysConfig.sysSet.IsHisContinueWorking;
                }

                // The returned index is stored so that replies can be matched to this task; until
                // it is stored, the task still has GlobalCmdIndex 0.
                task.GlobalCmdIndex = (_iclient as Client).SendHisContinue(
                    task.Chl,newTestID, task.HisChl, task.HisTestID,
                    task.EsBuf, task.NdcLast, task.Step,
                    task.MaxSeqID,
                    isContinueWithTime,
                    IsTestRecover,
                    task.LogCount,
                    task.FreeCount,
                    task.RunIndex,task.Step.XmlInfo);

                // Polls 3000 times at 100 ms, about 300 s, and stops on Finished, Failed or
                // TimeOut.
                for (int i = 0; i < 300 * 10; i++)
                {
                    Thread.Sleep(100);
                    if (task.ContinueStatus >= TaskItem.Status.Finished)
                    {
                        break;
                    }
                }
                // Still Running after the wait means no reply arrived in time.
                if (task.ContinueStatus == TaskItem.Status.Running)
                {
                    task.ContinueStatus = TaskItem.Status.TimeOut;
                }

                if (OnRefreshStatus != null)
                {
                    OnRefreshStatus(this, new EventArgs());
                }
            }
            catch (Exception ex)
            {
                LogFile.LogErr(ex.ToString());
                task.ContinueStatus = TaskItem.Status.Failed;
            }
        }

        private void Iclient_OnLineMsg(NetEvent e)
        {
            // All the listed failure types go to the same handler; hiscontinuesuccess goes to the
            // success handler, and all other messages are ignored.
            switch (e.MsgType)
            {
                case NetEvent.type.hiscontinuefailed:
                case NetEvent.type.testPowerOnFailed:
                case NetEvent.type.testFailed:
                case NetEvent.type.testHisContinueFailed:
                case NetEvent.type.testStartFailed:
                case NetEvent.type.testContinueFailed:
                case NetEvent.type.testStopFailed:
                    OnHiscontinueFailed(e);
                    break;
                case NetEvent.type.hiscontinuesuccess:
                    OnHiscontinueSuccess(e);
                    break;
                default:
                    break;
            }
        }

        private void OnHiscontinueFailed(NetEvent e)
        {
            // Index 0 is ignored because tasks that were never sent still hold 0 and would match
            // it by mistake.
            if (e.GlobalCmdIndex == 0)
            {
                return;
            }

            var task = _listTask.Where(
                table =>
                {
                    if (table.GlobalCmdIndex == e.GlobalCmdIndex)
                    {
                        return true;
                    }
                    return false;
                });
            if (task.Count() <= 0)
            {
                return;
            }

            // Only the first matching task is updated, and only while it is Wait or Running, so a
            // late failure does not overwrite Finished or TimeOut.
            if (task.First().ContinueStatus < TaskItem.Status.Finished)
            {
                task.First().ContinueStatus = TaskItem.Status.Failed;
                if (OnRefreshStatus != null)
                {
                    OnRefreshStatus(this, new EventArgs());
                }
            }
        }
        private void OnHiscontinueSuccess(NetEvent e)
        {
            // Zero is skipped for the same reason as in OnHiscontinueFailed.
            if (e.GlobalCmdIndex == 0)
            {
                return;
            }

            var task = _listTask.Where(
                 table =>
                 {
                     if (table.GlobalCmdIndex == e.GlobalCmdIndex)
                     {
                         return true;
                     }
                     return false;
                 });
            if (task.Count() <= 0)
            {
                return;
            }

            // Success is applied whatever the current status is, so a reply arriving after TimeOut
            // or Failed turns the task into Finished.
            task.First().ContinueStatus = TaskItem.Status.Finished;
            if (OnRefreshStatus != null)
            {
                OnRefreshStatus(this, new EventArgs());
            }
        }
    }
}
