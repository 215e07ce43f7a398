/*
 * Coordinates reserved upgrade jobs, each held as a WinForms window of type ZwjUpdateAll or
 * XwjUpdateAll whose Upgrade.Typee state moves through values such as reserveWait, reserveRunning
 * and reserveFinish. CheckProToUpdate picks the first waiting window a fixture may join, marks
 * that fixture as prepared in the window's DicFixPrepared and hands the window back through the
 * ref parameter. CheckProUpdating takes that window: it starts the job once every prepared flag is
 * true and fewer than three other windows are running, and it clears the reference when the job is
 * finished. UpgradeAllowDispose asks the user before closing while jobs still wait or run, and
 * ClearUpgrade disposes all windows. The two _Isrepeat methods warn about devices that are already
 * queued, and messages to the fixture go out through the actSendTipEver delegate.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Common;
using Common.Log;
using Common.Resource;

namespace Upgrade
{
    /// <summary>
    /// 预约升级升级任务逻辑
    /// </summary>
    public class AppointmentUpgradeLogic
    {
        /// <summary>
        /// 发送预约提示点击委托
        /// </summary>
        public Action<int, Leaver,string> actSendTipEver;

        /// <summary>
        /// 查询预约机是否正在升级
        /// </summary>
        /// <param name="listUpgrade">升级窗体集合</param>
        /// <param name="nFixtureID">夹具ID</param>
        /// <param name="objUpgradeWnd">升级窗体对象</param>
        /// <returns></returns>
        public bool CheckProUpdating(List<Form> listUpgrade, int nFixtureID, ref object objUpgradeWnd)
        {
                // A null window means this fixture holds no reserved job, so the method returns
                // false and the caller can look for one through CheckProToUpdate. Every non-null
                // case returns true, including finished or unknown windows that are cleared during
                // this call.
                if (objUpgradeWnd != null)
                {                   
                    //查询空闲升级窗口数
                    int nAvailable = GetExistUpgradeCount(listUpgrade, objUpgradeWnd);
                    if (objUpgradeWnd is ZwjUpdateAll)//指定中位机升级
                    {
                        ZwjUpdateAll zwj = objUpgradeWnd as ZwjUpdateAll;
                        // On reserveFinish, the finish tip is sent and the reference is dropped.
                        // Because the parameter is passed by ref, the caller's variable becomes
                        // null, and the next call returns false so the fixture can take a new job.
                        if (zwj.Upgrade.Typee == ZwjUpgrade.Type.reserveFinish)
                        {
                            actSendTipEver?.Invoke(nFixtureID, Leaver.one, Resource.MakeProgress0Send1);

                            objUpgradeWnd = null;//释放

                        }
                        else if (zwj.Upgrade.Typee == ZwjUpgrade.Type.reserveWait)
                        {
                            // Exceptions from the start calls are logged and swallowed. The window
                            // stays referenced, so the same check runs again on the next call with
                            // this window.
                            try
                            {
                                // The job can start only when every fixture in DicFixPrepared is
                                // true. For example, {1: true, 2: false} gives false. An empty
                                // dictionary leaves canStart true.
                                bool canStart = true;
                                foreach (var kv in zwj.DicFixPrepared)
                                {
                                    if (!kv.Value)
                                    {
                                        canStart = false;
                                    }
                                }


                                // Both gates must pass. All fixtures must be prepared, and at most
                                // two other windows may be in reserveRunning. With nAvailable
                                // equal to 2 the job starts; with 3 it waits.
                                if (canStart && nAvailable < 3)
                                {
                                    LogFile.LogHit(string.Format("夹具{0}启动升级中位机任务", nFixtureID, zwj.Upgrade.Typee));
                                    // StartUpgrade is called with false on the Upgrade object,
                                    // followed by NextZwj, in that order.
                                    zwj.Upgrade.StartUpgrade(false);
                                    zwj.Upgrade.NextZwj();
                                }
                            }
                            catch (Exception ex)
                            {
                                Common.LogFile.LogErr(ex.ToString());
                            }
                        }
                    }
                    else if (objUpgradeWnd is XwjUpdateAll)//指定下位机升级
                    {
                        // This branch mirrors the ZwjUpdateAll path, using XwjUpdate states. The
                        // tip text is formatted with the window's SelectedXwjType.
                        XwjUpdateAll xwj = objUpgradeWnd as XwjUpdateAll;

                        // On reserveFinish the tip is sent and the caller's reference is set to
                        // null, the same as in the ZwjUpdateAll branch.
                        if (xwj.Upgrade.Typee == XwjUpdate.Type.reserveFinish)
                        {
                            actSendTipEver?.Invoke(nFixtureID, Leaver.one, string.Format(Resource1.MakeProgress1Send1, xwj.SelectedXwjType));

                            objUpgradeWnd = null;//释放
                        }
                        else if (xwj.Upgrade.Typee == XwjUpdate.Type.reserveWait)
                        {
                            try
                            {
                                // The same all-prepared rule applies: one false entry in
                                // DicFixPrepared blocks the start, and an empty dictionary allows
                                // it.
                                bool canStart = true;
                                foreach (var kv in xwj.DicFixPrepared)
                                {
                                    if (!kv.Value)
                                    {
                                        canStart = false;
                                    }
                                }
                                // The same ceiling applies: the job starts only while fewer than
                                // three other windows are in reserveRunning.
                                if (canStart && nAvailable < 3)
                                {
                                    LogFile.LogHit(string.Format("夹具{0}启动升级下位机任务", nFixtureID, xwj.Upgrade.Typee));
                                    // Unlike the ZwjUpdateAll branch, StartUpgrade and NextZwj are
                                    // called on the window itself, not on its Upgrade object.
                                    xwj.StartUpgrade();
                                    xwj.NextZwj();
                                }
                            }
                            catch (Exception ex)
                            {
                                LogFile.LogErr(ex.ToString());
                            }

                        }

                    }
                    else
                    {
                        // Any other object type is logged and released, but the method still
                        // returns true for this call.
                        LogFile.LogErr(string.Format("升级窗口异常:{0}", objUpgradeWnd));//升级窗体异常
                        objUpgradeWnd = null;
                        
                    }
                    return true;
                }
                return false;
        }

        /// <summary>
        /// 查询正在运行的升级窗口数
        /// </summary>
        /// <param name="listUpgrade">Upgrade form集合</param>
        /// <param name="objUpgradeWnd">不判断的窗口</param>
        /// <returns></returns>
        int GetExistUpgradeCount(List<Form> listUpgrade,object objUpgradeWnd)
        {
            // Windows are compared by reference to leave out the one being judged. Only
            // reserveRunning counts, so waiting or finished windows take no slot, and forms of
            // other types are ignored.
            int nUpdate = 0;
            foreach (var update in listUpgrade)
            {
                if (update != objUpgradeWnd)
                {
                    if (update is ZwjUpdateAll zwj)
                    {
                        if (zwj.Upgrade.Typee == ZwjUpgrade.Type.reserveRunning)
                        {
                            nUpdate++;
                        }
                    }
                    else if (update is XwjUpdateAll xwj)
                    {
                        if (xwj.Upgrade.Typee == XwjUpdate.Type.reserveRunning)
                        {
                            nUpdate++;
                        }
                    }
                }
            }
            return nUpdate;
        }

        /// <summary>
        /// 找到单个待升级任务
        /// </summary>
        /// <param name="IsConversion"></param>
        /// <param name="nFixtureID"></param>
        /// <param name="listUpgrade"></param>
        /// <param name="objUpgradeWnd"></param>
        /// <param name="funcAccord">主动式为预约PC预约启动判断函数，预约机自己处理，被动式不用传</param>
        /// <returns></returns>
        public bool CheckProToUpdate(bool IsConversion, int nFixtureID, ref List<Form> listUpgrade, ref object objUpgradeWnd, Func<ushort, bool> funcAccord)
        {          
            // Only runs when IsConversion is true. Otherwise it returns false and leaves
            // objUpgradeWnd unchanged.
            if (IsConversion)//模式转换
            {
                foreach (System.Windows.Forms.Form childForm in listUpgrade)
                {
                    if (childForm is ZwjUpdateAll)
                    {
                        ZwjUpdateAll zwj = (ZwjUpdateAll)childForm;
                        // funcAccord receives the first device ID, so ListDevID must hold at least
                        // one entry. A null funcAccord gives null, which is not equal to false, so
                        // the window is still considered; only an explicit false skips it.
                        if (funcAccord?.Invoke(zwj.ListDevID[0]) == false)
                        {
                            continue;
                        }
                        // Only a window in reserveWait qualifies. The break means the first match
                        // in list order wins.
                        if (zwj.Upgrade.Typee == ZwjUpgrade.Type.reserveWait)
                        {
                            actSendTipEver?.Invoke(nFixtureID, Leaver.one, Resource.MakeProgress0Send4);

                            // The indexer adds or overwrites this fixture's entry as prepared.
                            // CheckProUpdating needs every entry to be true before it starts the
                            // job.
                            zwj.DicFixPrepared[nFixtureID] = true;
                            objUpgradeWnd = childForm;
                            break;
                        }
                    }
                    else if (childForm is XwjUpdateAll)
                    {
                        XwjUpdateAll xwj = (XwjUpdateAll)childForm;
                        // For XwjUpdateAll, the device ID is read from Upgrade.ListDevID instead
                        // of the window's own ListDevID.
                        if (funcAccord?.Invoke(xwj.Upgrade.ListDevID[0]) == false)
                        {
                            continue;
                        }
                        if (xwj.Upgrade.Typee == XwjUpdate.Type.reserveWait)
                        {
                            actSendTipEver?.Invoke(nFixtureID, Leaver.one, string.Format(Resource1.MakeProgress1Send2, xwj.SelectedXwjType));

                            // Marks this fixture as prepared in the lower-level window and keeps
                            // it as the fixture's current job.
                            xwj.DicFixPrepared[nFixtureID] = true;
                            objUpgradeWnd = childForm;
                            break;
                        }

                    }

                }
                // The result depends only on objUpgradeWnd after the loop. If the caller passed a
                // non-null window and nothing matched, the method still returns true.
                if (objUpgradeWnd != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }           
            else
            {              
                return false;
            }
        }

        /// <summary>
        /// 检查升级窗口是否有遗漏
        /// </summary>
        /// <param name="ListUpgrade"></param>
        /// <param name="isOneZwjSomeFix"></param>
        /// <param name="presenceUpgrade">是否存在升级窗口</param>
        /// <returns></returns>
        public bool UpgradeAllowDispose(List<Form> ListUpgrade, bool isOneZwjSomeFix, ref bool presenceUpgrade)
        {
            // ReList and runList collect fixture IDs for waiting and running jobs. zReErrorList
            // and zRunErrorList collect device IDs. Each call fills only one of these pairs,
            // chosen by isOneZwjSomeFix.
            var ReList = new List<int>();
            var runList = new List<int>();
            var zRunErrorList = new List<int>();
            var zReErrorList = new List<int>();
            // In N-to-1 mode, jobs are reported by device ID: from ListDevID for ZwjUpdateAll and
            // from Upgrade.ListDevID for XwjUpdateAll. Each ID is added once.
            if (isOneZwjSomeFix)//N对1
            {            
                foreach (var childForm in ListUpgrade)
                {
                    if (childForm is ZwjUpdateAll)
                    {
                        ZwjUpdateAll zwj = (ZwjUpdateAll)childForm;
                        if (zwj.Upgrade.Typee == ZwjUpgrade.Type.reserveWait)
                        {
                            foreach (var id in zwj.ListDevID)
                            {
                                if (!zReErrorList.Contains(id))
                                {
                                    zReErrorList.Add(id);
                                }
                            }
                        }
                        else if (zwj.Upgrade.Typee == ZwjUpgrade.Type.reserveRunning)
                        {
                            foreach (var id in zwj.ListDevID)
                            {
                                if (!zRunErrorList.Contains(id))
                                {
                                    zRunErrorList.Add(id);
                                }
                            }
                        }
                    }
                    else if (childForm is XwjUpdateAll)
                    {
                        XwjUpdateAll xwj = (XwjUpdateAll)childForm;
                        if (xwj.Upgrade.Typee == XwjUpdate.Type.reserveWait)
                        {
                            foreach (var id in xwj.Upgrade.ListDevID)
                            {
                                if (!zReErrorList.Contains(id))
                                {
                                    zReErrorList.Add(id);
                                }
                            }
                        }
                        else if (xwj.Upgrade.Typee == XwjUpdate.Type.reserveRunning)
                        {
                            foreach (var id in xwj.Upgrade.ListDevID)
                            {
                                if (!zRunErrorList.Contains(id))
                                {
                                    zRunErrorList.Add(id);
                                }
                            }
                        }
                    }
                }                                              
            }
            else
            {
                // In the other mode, jobs are reported by Upgrade.FixID, with each fixture added
                // once.
                foreach (var childForm in ListUpgrade)
                {
                    if (childForm is ZwjUpdateAll)
                    {
                        ZwjUpdateAll zwj = (ZwjUpdateAll)childForm;

                        if (zwj.Upgrade.Typee == ZwjUpgrade.Type.reserveWait)
                        {
                            if (!ReList.Contains(zwj.Upgrade.FixID))
                            {
                                ReList.Add(zwj.Upgrade.FixID);
                            }
                        }
                        else if (zwj.Upgrade.Typee == ZwjUpgrade.Type.reserveRunning)
                        {
                            if (!runList.Contains(zwj.Upgrade.FixID))
                            {
                                runList.Add(zwj.Upgrade.FixID);
                            }
                        }
                    }
                    else if (childForm is XwjUpdateAll)
                    {
                        XwjUpdateAll xwj = (XwjUpdateAll)childForm;
                        if (xwj.Upgrade.Typee == XwjUpdate.Type.reserveWait)
                        {
                            if (!ReList.Contains(xwj.Upgrade.FixID))
                            {
                                ReList.Add(xwj.Upgrade.FixID);
                            }
                        }
                        else if (xwj.Upgrade.Typee == XwjUpdate.Type.reserveRunning)
                        {
                            if (!runList.Contains(xwj.Upgrade.FixID))
                            {
                                runList.Add(xwj.Upgrade.FixID);
                            }
                        }
                    }
                }
            }
            // Only the first non-empty list in this order is shown: running fixtures, waiting
            // fixtures, running devices, waiting devices. Because only one pair is filled, running
            // jobs always take priority over waiting ones.
            if (runList.Count > 0)//还有夹具处于正在执行任务时
            {
                // Builds the prompt by joining IDs with "、". For example, fixtures 3 and 5 give
                // Resource.fixture + "3、5" + Resource.UpgradExitprompt.
                string strLog = Resource.fixture;
                for (int i = 0; i < runList.Count; i++)
                {
                    if (i != 0)
                    {
                        strLog += "、";
                    }
                    strLog += runList[i];
                }
                strLog += Resource.UpgradExitprompt;

                // The default button is No. Answering Yes logs the text and falls through to set
                // presenceUpgrade to true and return true. Answering No returns false and leaves
                // presenceUpgrade unchanged.
                if (MessageBox.Show(strLog, Resource.ask, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    LogFile.LogErr(strLog);
                }
                else
                {
                    return false;
                }
            }
            else if (ReList.Count > 0)//还有夹具处于预约待执行阶段
            {
                string strLog = Resource.fixture;
                for (int i = 0; i < ReList.Count; i++)
                {
                    if (i != 0)
                    {
                        strLog += "、";
                    }
                    strLog += ReList[i];
                }
                strLog += Resource.ReserExitprompt;

                if (MessageBox.Show(strLog, Resource.ask, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    LogFile.LogErr(strLog);
                }
                else
                {
                    return false;
                }
            }
            else if (zRunErrorList.Count > 0)
            {
                // Device IDs use the Resource.devID prefix instead of the fixture prefix, with the
                // same Yes or No handling.
                string strLog = Resource.devID;
                for (int i = 0; i < zRunErrorList.Count; i++)
                {
                    if (i != 0)
                    {
                        strLog += "、";
                    }
                    strLog += zRunErrorList[i];
                }
                strLog += Resource.UpgradExitprompt;

                if (MessageBox.Show(strLog, Resource.ask, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    LogFile.LogErr(strLog);
                }
                else
                {
                    return false;
                }
            }
            else if (zReErrorList.Count > 0)
            {
                string strLog = Resource.devID;
                for (int i = 0; i < zReErrorList.Count; i++)
                {
                    if (i != 0)
                    {
                        strLog += "、";
                    }
                    strLog += zReErrorList[i];
                }
                strLog += Resource.ReserExitprompt;

                if (MessageBox.Show(strLog, Resource.ask, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    LogFile.LogErr(strLog);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // With no waiting or running job, closing is allowed without asking, and the
                // caller learns that no upgrade window is active.
                presenceUpgrade = false;
                return true;
            }
            presenceUpgrade = true;
            return true;
        }
        /// <summary>
        /// 清空所有升级窗口
        /// </summary>
        /// <param name="ListUpgrade"></param>
        public void ClearUpgrade(ref List<Form> ListUpgrade)
        {
            // Each window's state is set to undefine before it is disposed. Any code still holding
            // the window therefore no longer sees it as waiting, running or finished; for example,
            // CheckProUpdating matches neither branch for it.
            foreach (var childForm in ListUpgrade)
            {
                if (childForm is ZwjUpdateAll)
                {
                    ((ZwjUpdateAll)childForm).Upgrade.Typee = ZwjUpgrade.Type.undefine;
                    ((ZwjUpdateAll)childForm).Dispose();
                }
                else if (childForm is XwjUpdateAll)
                {
                    ((XwjUpdateAll)childForm).Upgrade.Typee = XwjUpdate.Type.undefine;
                    ((XwjUpdateAll)childForm).Dispose();
                }
            }
            // The list is emptied after disposal. Forms of other types are removed from the list
            // without being disposed.
            ListUpgrade.Clear();
        }

        /// <summary>
        /// Add中位机升级任务判断是否重复
        /// </summary>
        /// <param name="zwjUp">zwj升级窗体</param>
        /// <param name="listUpgrade">待运行的升级窗口集合</param>
        /// <returns>是否继续</returns>
        public bool OnAddUpgradeZwjTask_Isrepeat(ZwjUpdateAll zwjUp,List<Form> listUpgrade)
        {
            // An empty selection shows a message and returns false, without disposing zwjUp.
            if (zwjUp.ListUpgradeZwj.Count <= 0)
            {
                MessageBox.Show(Resource.NoSelectzwj);
                return false;
            }
            List<Device> RepeatList = new List<Device>();
            foreach (var childForm in listUpgrade)
            {
                if (childForm is ZwjUpdateAll)
                {
                    ZwjUpdateAll zwj = (ZwjUpdateAll)childForm;
                    // This range check relies on the enum's member order. States from reserveWait
                    // up to, but not including, normalFinish count as active, and only active
                    // windows are checked for duplicates.
                    if (zwj.Upgrade.Typee >= ZwjUpgrade.Type.reserveWait && zwj.Upgrade.Typee < ZwjUpgrade.Type.normalFinish)
                    {
                        foreach (var z in zwjUp.ListUpgradeZwj)
                        {
                            foreach (var b in zwj.ListUpgradeZwj)
                            {
                                // A device counts as repeated when both DevType and DevID match.
                                // Each new device is listed at most once, using Device's own
                                // equality.
                                if (z.DevType == b.DevType && z.DevID == b.DevID)
                                {
                                    if (!RepeatList.Contains(z))
                                    {
                                        RepeatList.Add(z);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (RepeatList.Count > 0)//是否有重复的中位机
            {
                string strLog = Resource.zwj;
                for (int i = 0; i < RepeatList.Count; i++)
                {
                    if (i != 0)
                    {
                        strLog += "、";
                    }
                    // Only the DevID of each repeated device appears in the prompt.
                    strLog += RepeatList[i].DevID;
                }
                strLog += Resource.RepeatUpPrompt;
                DialogResult result = MessageBox.Show(strLog, Resource.ask, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

                // No disposes the new window and returns false. Yes keeps the window and returns
                // true, so it is added despite the overlap.
                if (result == DialogResult.No)
                {
                    zwjUp.Dispose();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Add下位机升级任务判断是否重复
        /// </summary>
        /// <param name="xwjUp">xwj升级窗体</param>
        /// <param name="listUpgrade">待运行的升级窗口集合</param>
        /// <returns>是否继续</returns>
        public bool OnAddUpgradeXwjTask_Isrepeat(XwjUpdateAll xwjUp,List<Form> listUpgrade)
        {
            // There is no empty-selection check here. An empty ListUpgradeXwj finds no repeats and
            // returns true.
            List<string> RepeatList = new List<string>();
            foreach (var childForm in listUpgrade)
            {
                if (childForm is XwjUpdateAll)
                {
                    XwjUpdateAll xwj = (XwjUpdateAll)childForm;
                    if (xwj.Upgrade.Typee >= XwjUpdate.Type.reserveWait && xwj.Upgrade.Typee < XwjUpdate.Type.normalFinish)
                    {
                        foreach (var z in xwjUp.ListUpgradeXwj)
                        {
                            foreach (var b in xwj.ListUpgradeXwj)
                            {
                                // Lower-level entries are strings, so they are compared by value.
                                if (z == b)
                                {
                                    if (!RepeatList.Contains(z))
                                    {
                                        RepeatList.Add(z);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (RepeatList.Count > 0)//是否有重复的下位机
            {
                string strLog = Resource.xwj;
                for (int i = 0; i < RepeatList.Count; i++)
                {
                    if (i != 0)
                    {
                        strLog += "、";
                    }
                    strLog += RepeatList[i];
                }
                strLog += Resource.RepeatUpPrompt;
                DialogResult result = MessageBox.Show(strLog, Resource.ask, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

                if (result == DialogResult.No)
                {
                    // As in the ZwjUpdateAll case, declining disposes the new window and tells the
                    // caller not to continue.
                    xwjUp.Dispose();
                    return false;
                }
            }
            return true;
        }
    }
}
