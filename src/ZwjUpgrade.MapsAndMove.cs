/*
 * Carries one device through a chain of configuration steps, each sent to the device with a
 * matching response handler, in the order SendMap, TempMap, AdapterMap, ChlParal and then Move.
 * Each Run method reads rows from the database, fills a pending dictionary on the UpdateDevInfo
 * row, sends the requests and starts the row's timeout thread. The OnResp handlers remove each
 * answered key and remember failures. When the dictionary empties they stop the timeout thread,
 * set the next status and call the next Run method. Any step with nothing to send moves on at
 * once. Every handler drops the event when the run is stopped or finished, when the row is
 * unknown, or when the row has already moved past that step.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Network;
using Common;
using System.Threading;
using System;

namespace Upgrade
{
    public partial class ZwjUpgrade : IStepDownloadStepGuidFile
    {
        /// <summary>
        /// 获取辅助通道
        /// </summary>
        /// <param name="nRealChlID"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        private List<BTSPLUS.TAuxChl> GetPlusAuxChl(uint nRealChlID, ChlType.type t)
        {
            
            // The list is filled in the order the cases add entries, so Main_Sub yields [T_SUB 1,
            // T_MAIN 1] while Gray_Main_Sub yields [T_MAIN, T_GRAY, T_SUB]. A type with no case
            // returns an empty list.
            List<BTSPLUS.TAuxChl> listAux = new List<BTSPLUS.TAuxChl>();
            // Every entry carries the same nRealChlID. Only the data type and the per-type index
            // (the third argument) differ between entries.
            switch (t)
            {
                case ChlType.type.Sub:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_SUB, 1));
                    break;
                case ChlType.type.Main:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_MAIN, 1));
                    break;
                case ChlType.type.Gray:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_GRAY, 1));
                    break;
                case ChlType.type.Main_Sub:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_SUB, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_MAIN, 1));
                    break;
                case ChlType.type.Gray_Sub:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_SUB, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_GRAY, 1));
                    break;
                case ChlType.type.Gray_Main:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_MAIN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_GRAY, 1));
                    break;
                case ChlType.type.Gray_Main_Sub:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_MAIN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_GRAY, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_SUB, 1));
                    break;
                case ChlType.type.YC:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_YC, 1));
                    break;
                case ChlType.type.Main_Sub_YC:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_SUB, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_MAIN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_YC, 1));
                    break;
                case ChlType.type.Temp:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_TEMP, 1));
                    break;
                case ChlType.type.Volt:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_VOLT, 1));
                    break;
                case ChlType.type.Humi:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_HUMI, 1));
                    break;
                case ChlType.type.Temp_Volt:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_TEMP, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_VOLT, 1));
                    break;
                case ChlType.type.Temp_Humi:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_TEMP, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_HUMI, 1));
                    break;
                case ChlType.type.Volt_Humi:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_VOLT, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_HUMI, 1));
                    break;
                case ChlType.type.Temp_Volt_Humi:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_TEMP, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_VOLT, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_HUMI, 1));
                    break;
                // The Mix types always add T_MAIN and T_SUB first, followed by their I/O or audio
                // entries.
                case ChlType.type.MixDefaultFisheye3:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_MAIN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_SUB, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_OUT, 1));
                    break;
                case ChlType.type.MixDefaultFisheye5:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_MAIN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_SUB, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_OUT, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_AUDIO, 1));
                    break;
                // Numbered I/O points use one entry per point, with index 1..n and the same data
                // type.
                case ChlType.type.MixDefaultio2out2:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_MAIN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_SUB, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 2));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_OUT, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_OUT, 2));
                    break;
                // This case adds twelve entries: main, sub, analog inputs 1 to 8 and outputs 1 and
                // 2.
                case ChlType.type.MixDefault8ai2out:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_MAIN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_SUB, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_AI_IN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_AI_IN, 2));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_AI_IN, 3));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_AI_IN, 4));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_AI_IN, 5));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_AI_IN, 6));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_AI_IN, 7));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_AI_IN, 8));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_OUT, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_OUT, 2));
                    break;
                // This case adds sixteen entries: main, sub, I/O inputs 1 to 12 and outputs 1 and
                // 2.
                case ChlType.type.MixDefaultio12:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_MAIN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_SUB, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 2));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 3));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 4));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 5));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 6));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 7));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 8));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 9));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 10));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 11));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_IN, 12));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_OUT, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_IO_OUT, 2));
                    break;
                case ChlType.type.MixDefault:
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_MAIN, 1));
                    listAux.Add(MakePlusAux(nRealChlID, BTSPLUS.TDataType.T_SUB, 1));
                    break;
            }
            // The list is new on each call, so callers may change it freely.
            return listAux;
        }

        /// <summary>
        /// Builds one immutable aux-channel message through the generated builder. Build() produces
        /// the finished value, so later changes to the builder do not affect it.
        /// </summary>
        private BTSPLUS.TAuxChl MakePlusAux(uint nRealChlID, BTSPLUS.TDataType t, uint nTypeID)
        {
            BTSPLUS.TAuxChl.Builder tAux = BTSPLUS.TAuxChl.CreateBuilder();
            tAux.AuxChlID = nRealChlID;
            tAux.DataType = t;
            tAux.TypeID = nTypeID;
            return tAux.Build();
        }

        /// <summary>
        /// 发送适配器地图应答
        /// </summary>
        /// <param name="e"></param>
        /// <param name="bResult"></param>
        protected void OnRespSendMap(NetEvent e, bool bResult)
        {
            // These flags, together with the row and status checks below, discard late responses
            // once the run has stopped, finished or moved on.
            if (!_isRunningUpdate) return;		//如果运行状态在停止状态，
            //处理完成
            if (_isUpdateFinished) return;

            // When the second argument is true, LookForRow finds the row being upgraded for this
            // device; a null result means the event is not part of this upgrade.
            UpdateDevInfo row = LookForRow(e.DevID, true);
            if (row == null)
            {
                return;
            }

            // Only a row still waiting in SendMap acts on this response, so a duplicate or late
            // reply cannot restart the chain.
            if (row.UpgradeStatus != UpdateZwjStatus.type.SendMap)
            {
                return;
            }

            // The pending timeout thread is stopped first so that it cannot fire for a step that
            // has already been answered.
            if (row.ThreadTimeOut != null && row.ThreadTimeOut.IsAlive)
            {
                row.ThreadTimeOut.Abort();
            }

            // On success the retry counter is reset so the next step starts with a fresh count,
            // and the temperature-box mapping step begins.
            if (bResult)
            {
                SetStatus(row, UpdateZwjStatus.type.TempMap, "");
                row.RunTimeOutCount = 0;
                RunTempMap(row);
            }
            else
            {
                // A failure ends the chain for this row; no later step runs.
                SetStatus(row, UpdateZwjStatus.type.Failed, Common.Resource.Resource.failedSendMap);
            }
        }

        /// <summary>
        /// Builds row.DicMap as the set of mapping requests still awaiting a reply, each under the
        /// same key format that OnRespTempMap rebuilds from the response. Failed keys are collected
        /// in DicFaildTempMap. Both dictionaries are replaced, so nothing carries over from an
        /// earlier run.
        /// </summary>
        private void RunTempMap(UpdateDevInfo row)
        {
            row.DicMap = new Dictionary<string, TempBoxMapTeam>();
            row.DicFaildTempMap = new Dictionary<string, TempBoxMapTeam>();
            // Three Remove teams are always queued first, one for each of the rain, light and CO
            // sensor types. Their lists stay empty unless old-device rows of the same type are
            // added later under the same key.
            TempBoxMapTeam mapTeam = new TempBoxMapTeam() { OtherDevType = OtherDev.type.RainSense, Action = TempBoxMap.Action.Remove };
            row.DicMap[mapTeam.Key] = mapTeam;
            mapTeam = new TempBoxMapTeam() { OtherDevType = OtherDev.type.LightSense, Action = TempBoxMap.Action.Remove };
            row.DicMap[mapTeam.Key] = mapTeam;
            mapTeam = new TempBoxMapTeam() { OtherDevType = OtherDev.type.CarbonMonoxide, Action = TempBoxMap.Action.Remove };
            row.DicMap[mapTeam.Key] = mapTeam;

            string strSql;
            //8000设置温箱映射
            strSql = "SELECT * FROM thermostat_map WHERE dev_uid = " + ValueValidate.MakeDevUid((byte)row.NewDevType, row.DevId) + " ORDER BY thermostat_id ASC,floor_id ASC ";
            // This first query reads the mappings already stored under the new device UID; they
            // are sent as add-or-update.
            DataView dvResult = MySqlHelper.Execute(Client.SvrIP, strSql);
            for (int i = 0; i < dvResult.Count; ++i)
            {
                //映射类型
                int nMapType = Sql.ParseInt32(dvResult, i, "thermostat_type");
                // Only temperature-box rows are kept from the new UID; other mapping types are
                // skipped.
                if (nMapType != (int)OtherDev.type.TempBox)
                {
                    //过滤非温箱映射
                    continue;
                }

                int nThermostatID = Sql.ParseInt32(dvResult, i, "thermostat_id");
                int nFloor = Sql.ParseInt32(dvResult, i, "floor_id");
                int nUnitID = Sql.ParseInt32(dvResult, i, "unit_id");
                int nChlID = Sql.ParseInt32(dvResult, i, "chl_id");

                TempBoxMapItem item = new TempBoxMapItem();
                item.DevType = row.NewDevType;
                item.DevID = row.DevId;
                item.UnitID = nUnitID;
                item.ChlID = nChlID;
                item.ThermostatID = nThermostatID;
                item.FloorID = nFloor;
                item.OtherDevType = (OtherDev.type)nMapType;
                item.Action = TempBoxMap.Action.AddOrUpd;
                // The key is built as Action-OtherDevType-item.Key, so rows that share an item.Key
                // are merged into one team.
                string strKey = string.Format("{0}-{1}-{2}", item.Action, item.OtherDevType, item.Key);
                if (!row.DicMap.ContainsKey(strKey))
                {
                    row.DicMap[strKey] = new TempBoxMapTeam();
                }
                row.DicMap[strKey].Action = item.Action;
                row.DicMap[strKey].OtherDevType = item.OtherDevType;
                row.DicMap[strKey].ListMap.Add(item);
            }

            //7000时恒温箱设置温箱映射
            strSql = "SELECT * FROM thermostat_map WHERE dev_uid = " + ValueValidate.MakeDevUid((byte)row.OldDevType, row.DevId) + " ORDER BY thermostat_id ASC,floor_id ASC ";
            // The second query reads the rows stored under the old device UID. All types are kept
            // here, and each is queued for removal.
            dvResult = MySqlHelper.Execute(Client.SvrIP, strSql);
            for (int i = 0; i < dvResult.Count; ++i)
            {
                int nThermostatID = Sql.ParseInt32(dvResult, i, "thermostat_id");
                int nFloor = Sql.ParseInt32(dvResult, i, "floor_id");
                int nUnitID = Sql.ParseInt32(dvResult, i, "unit_id");
                int nChlID = Sql.ParseInt32(dvResult, i, "chl_id");
                //映射类型
                int nMapType = Sql.ParseInt32(dvResult, i, "thermostat_type");

                TempBoxMapItem item = new TempBoxMapItem();
                item.DevType = row.NewDevType;
                item.DevID = row.DevId;
                // For Plus devices the stored unit and channel refer to the old layout, so they
                // are converted through the client's channel table. ChlID becomes the real channel
                // ID plus one and UnitID is left unset; for example, a real ID of 4 gives ChlID 5.
                if (DevType.IsPlus(item.DevType))
                {
                    Channel chl = _client.LookForChl(row.OldDevType, row.DevId, nUnitID, nChlID);
                    if (chl == null)
                    {
                        LogFile.LogErr(string.Format("查找通道{0}-{1}-{2}-{3}失败", row.OldDevType, row.DevId, nUnitID, nChlID));
                        // Rows whose channel cannot be resolved are logged and dropped, so they
                        // are never removed on the device.
                        continue;
                    }
                    item.ChlID = chl.RealChlID + 1;
                }
                else
                {
                    item.UnitID = nUnitID;
                    item.ChlID = nChlID;
                }
                item.ThermostatID = nThermostatID;
                item.FloorID = nFloor;
                item.OtherDevType = (OtherDev.type)nMapType;
                item.Action = TempBoxMap.Action.Remove;
                // Remove keys carry only the action and the other-device type, so all old rows of
                // one type go into a single team and are answered as one key.
                string strKey = string.Format("{0}-{1}", item.Action, item.OtherDevType);
                if (!row.DicMap.ContainsKey(strKey))
                {
                    row.DicMap[strKey] = new TempBoxMapTeam();
                }
                row.DicMap[strKey].Action = item.Action;
                row.DicMap[strKey].OtherDevType = item.OtherDevType;
                row.DicMap[strKey].ListMap.Add(item);
            }

            //发送映射
            if (row.DicMap.Count <= 0)
            {
                // With nothing to send, the chain moves straight on to the adapter-map step and no
                // timeout is started.
                LogFile.LogHit(string.Format("设备{0}无温箱映射", row.DevId));
                SetStatus(row, UpdateZwjStatus.type.AdapterMap, "");
                RunAdapterMap(row);
                return;
            }

            // Every team is sent before the timeout starts, and replies are matched back by key in
            // OnRespTempMap.
            foreach (var item in row.DicMap)
            {
                RunSendSingleTempMap((byte)row.NewDevType, row.DevId, item.Value);
            }

            // The timeout thread covers the whole batch; OnRespTempMap stops it once every key has
            // been answered.
            StartTimeOutThread(row);
        }
        /// <summary>
        /// Sends one mapping team to the device. Temperature-box teams are split into one message
        /// per thermostat and floor pair; any other type is sent as a single message holding the
        /// whole list.
        /// </summary>
        private void RunSendSingleTempMap(byte btNewDevType, ushort sDevID, TempBoxMapTeam mapTeam)
        {
            if (mapTeam.OtherDevType == OtherDev.type.TempBox)
            {
                Dictionary<string, List<TempBoxMapItem>> dicThermostat = new Dictionary<string, List<TempBoxMapItem>>();
                int nCount = mapTeam.ListMap.Count;
                for (int i = 0; i < nCount; ++i)
                {
                    TempBoxMapItem info = mapTeam.ListMap[i];
                    // Grouping uses ThermostatID-FloorID, so items for thermostat 3 on floors 1
                    // and 2 become two separate messages.
                    string subKey = string.Format("{0}-{1}", info.ThermostatID, info.FloorID);
                    if (!dicThermostat.ContainsKey(subKey))
                    {
                        dicThermostat[subKey] = new List<TempBoxMapItem>();
                    }
                    dicThermostat[subKey].Add(info);
                }
                foreach (var item in dicThermostat)
                {
                    _client.SendTempMap(btNewDevType, sDevID, item.Value, mapTeam.Action, OtherDev.type.TempBox);
                }
            }
            else
            {
                // Sensor Remove teams queued with no rows still send a message, with an empty
                // list.
                _client.SendTempMap(btNewDevType, sDevID, mapTeam.ListMap, mapTeam.Action, mapTeam.OtherDevType);
            }
        }

        /// <summary>
        /// Matches one mapping reply to its pending key in row.DicMap. It accepts either a Plus
        /// response or a BTSCS response and rebuilds the key in the same format RunTempMap used.
        /// </summary>
        protected void OnRespTempMap(NetEvent e)
        {
            if (!_isRunningUpdate) return;		//如果运行状态在停止状态，
            //处理完成
            if (_isUpdateFinished) return;

            UpdateDevInfo row = LookForRow(e.DevID, true);
            if (row == null)
            {
                return;
            }

            if (row.UpgradeStatus != UpdateZwjStatus.type.TempMap)
            {
                return;
            }

            // Msg1 holds the result code, which Client.ResultSuccess judges below.
            uint result = (uint)e.Msg1;
            string strKey = string.Empty;
            if (e.Msg2 is BTSPLUS.TRespThermostat)
            {
                BTSPLUS.TRespThermostat mapResp = e.Msg2 as BTSPLUS.TRespThermostat;
                OtherDev.type otherType = (OtherDev.type)mapResp.DevType;
                // In the Plus reply, an Operation of 1 means Remove and any other value means
                // add-or-update.
                TempBoxMap.Action action = mapResp.Operation == 1 ? TempBoxMap.Action.Remove : TempBoxMap.Action.AddOrUpd;
                if (action == TempBoxMap.Action.AddOrUpd)
                {
                    if (mapResp.Thermostat == null)
                    {
                        LogFile.LogErr("proto.Thermostat = null");
                        return;
                    }
                    // Add-or-update keys include the thermostat and floor IDs, so each per-pair
                    // message is answered on its own key.
                    strKey = string.Format("{0}-{1}-{2}-{3}", action, otherType, mapResp.Thermostat.ThermostatID, mapResp.Thermostat.FloorID);
                }
                else
                {
                    // Remove keys have only action and type, matching the single team per type
                    // that RunTempMap built.
                    strKey = string.Format("{0}-{1}", action, otherType);
                }
            }
            else if (e.Msg2 is BTSCS.ProtocSetTempMapResp)
            {
                BTSCS.ProtocSetTempMapResp protoc = e.Msg2 as BTSCS.ProtocSetTempMapResp;
                OtherDev.type otherType = (OtherDev.type)protoc.OtherDevType;
                // The BTSCS reply carries the action as a raw value cast straight to
                // TempBoxMap.Action.
                TempBoxMap.Action action = (TempBoxMap.Action)protoc.Type;
                if (action == TempBoxMap.Action.AddOrUpd)
                {
                    strKey = string.Format("{0}-{1}-{2}-{3}", action, otherType, protoc.ThermostatID, protoc.FloorID);
                }
                else
                {
                    strKey = string.Format("{0}-{1}", action, otherType);
                }
            }

            // Replies of another message type, or with keys that are not pending, are ignored and
            // do not count toward completion.
            if (!row.DicMap.ContainsKey(strKey))
            {
                return;
            }

            // A failed reply still clears its pending key; it is only copied to the failure
            // dictionary, so the chain moves on regardless.
            if (!Client.ResultSuccess(result))
            {
                row.DicFaildTempMap[strKey] = row.DicMap[strKey];
            }

            row.DicMap.Remove(strKey);

            // The step completes only when every pending key has been answered. Otherwise the
            // timeout thread keeps running.
            if (row.DicMap.Count <= 0)
            {
                if (row.ThreadTimeOut != null && row.ThreadTimeOut.IsAlive)
                {
                    row.ThreadTimeOut.Abort();
                }
                SetStatus(row, UpdateZwjStatus.type.AdapterMap, "");
                RunAdapterMap(row);
            }
        }

        /// <summary>
        /// First moves the adapter-map rows in the database from the old device to the new one,
        /// then reads the map stored under the old device UID. It sends the map to the device only
        /// if at least one entry has signal items.
        /// </summary>
        private void RunAdapterMap(UpdateDevInfo row)
        {
            //移动外部设备转换器
            MySql.ZwjUpgradeMoveExternalAdapterMapMap(Client.SvrIP, row.NewDevType, row.OldDevType, row.DevId);

            //查询适配器地图
            List<AdapterMapItem> listAdapterMap = MySql.GetChlAdapterMapFromSql(Client.SvrIP
                , new List<string> { string.Format("dev_uid = {0}", ValueValidate.MakeDevUid((byte)row.OldDevType, row.DevId)) });
            // The step is skipped when the query returns null, returns no rows, or returns only
            // entries whose signal lists are empty or null.
            bool needUpdateAdapter = false;
            if (listAdapterMap == null || listAdapterMap.Count <= 0)
            {
                needUpdateAdapter = true;
            }
            else
            {
                if (listAdapterMap.FindIndex(p => p.ListSignalItem != null && p.ListSignalItem.Count > 0) == -1)
                {
                    needUpdateAdapter = true;
                }
            }

            if (needUpdateAdapter)
            {
                LogFile.LogHit(string.Format("设备{0}无外部设备转换器映射", row.DevId));
                SetStatus(row, UpdateZwjStatus.type.ChlParal, "");
                RunChlParal(row);
                return;
            }

            // The whole list is sent in one message, so OnRespSendAdapterMap receives a single
            // pass or fail result.
            _client.SendAdapterMapPlus((byte)row.NewDevType, row.DevId, listAdapterMap);

            //启动超时线程
            StartTimeOutThread(row);
        }

        /// <summary>
        /// Handles the single adapter-map reply and follows the same guard, abort and advance
        /// pattern as OnRespSendMap.
        /// </summary>
        protected void OnRespSendAdapterMap(NetEvent e, bool bResult)
        {
            if (!_isRunningUpdate) return;		//如果运行状态在停止状态，
            //处理完成
            if (_isUpdateFinished) return;

            UpdateDevInfo row = LookForRow(e.DevID, true);
            if (row == null)
            {
                return;
            }

            if (row.UpgradeStatus != UpdateZwjStatus.type.AdapterMap)
            {
                return;
            }

            // The timeout thread is stopped before advancing so it cannot fire for this finished
            // step.
            if (row.ThreadTimeOut != null && row.ThreadTimeOut.IsAlive)
            {
                row.ThreadTimeOut.Abort();
            }

            // On success the retry counter is reset and the channel-parallel step starts; on
            // failure the row is marked Failed.
            if (bResult)
            {
                SetStatus(row, UpdateZwjStatus.type.ChlParal, "");
                row.RunTimeOutCount = 0;
                RunChlParal(row);
            }
            else
            {
                SetStatus(row, UpdateZwjStatus.type.Failed, Common.Resource.Resource.SendAdapterMapFailed);
            }
        }

        /// <summary>
        /// Builds row.DicParalChl, which holds one entry per parallel group: new-UID groups sit
        /// under a low key and old-UID groups under a key with bit 32 set. RunSendSingleChlParal
        /// and OnRespChlParal use that bit to choose between delete and set. The groups are sent
        /// one second apart before the timeout thread starts.
        /// </summary>
        private void RunChlParal(UpdateDevInfo row)
        {
            // Both dictionaries are replaced here, so results from an earlier pass are not kept.
            row.DicParalChl = new Dictionary<long, List<Channel>>();
            row.DicFaildeParalChl = new Dictionary<long, List<Channel>>();

            //8000新的并联
            string strSql = "select * from multichl where dev_uid = " + ValueValidate.MakeDevUid((byte)row.NewDevType, row.DevId);
            // Each row is paired with its insert_time, because rows that share one insert time
            // form one parallel group.
            List<Tuple<string, Channel>> listTable = new List<Tuple<string, Channel>>();
            DataView dvResult = MySqlHelper.Execute(Client.SvrIP, strSql);
            if (dvResult.Count > 0)
            {
                for (int i = 0; i < dvResult.Count; ++i)
                {
                    Channel chl = new Channel();
                    chl.DevType = row.NewDevType;
                    chl.DevID = row.DevId;
                    //关键字
                    chl.UnitID = Sql.ParseByte(dvResult, i, "unit_id");
                    chl.ChlID = Sql.ParseByte(dvResult, i, "chl_id");
                    //插入时间，辨别哪几行属于一个并联
                    string insertTime = Sql.ParseStr(dvResult, i, "insert_time");
                    listTable.Add(new Tuple<string, Channel>(insertTime, chl));
                }

                // GroupBy keeps groups in the order their first row appears, and keeps rows within
                // a group in query order.
                foreach (var listChl in listTable
                                        .GroupBy(table => { return table.Item1; }))
                {
                    List<Channel> listSub = new List<Channel>();
                    foreach (Tuple<string, Channel> item in listChl)
                    {
                        listSub.Add(item.Item2);
                    }
                    // The key packs unit and channel as (unit << 16) + chl; unit 1, chl 3 gives
                    // 65539. A later group whose first channel matches overwrites an earlier one.
                    long nKey = ((long)listSub[0].UnitID << 16) + listSub[0].ChlID;
                    row.DicParalChl[nKey] = listSub;
                }
            }

            //7000新的并联
            strSql = "select * from multichl where dev_uid = " + ValueValidate.MakeDevUid((byte)row.OldDevType, row.DevId);
            // Old-UID groups are rebuilt against the new device type, with the channels renumbered
            // flat.
            List<Tuple<string, Channel>> listTable2 = new List<Tuple<string, Channel>>();
            dvResult = MySqlHelper.Execute(Client.SvrIP, strSql);
            if (dvResult.Count > 0)
            {
                for (int i = 0; i < dvResult.Count; ++i)
                {
                    Channel chl = new Channel();
                    chl.DevType = row.NewDevType;
                    chl.DevID = row.DevId;
                    byte unit = Sql.ParseByte(dvResult, i, "unit_id");
                    byte ch = Sql.ParseByte(dvResult, i, "chl_id");
                    // Old unit and channel are flattened as (unit - 1) * 8 + ch, so unit 2,
                    // channel 3 becomes ChlID 11. UnitID is not set here.
                    chl.ChlID = (unit - 1) * 8 + ch;
                    //插入时间，辨别哪几行属于一个并联
                    string insertTime = Sql.ParseStr(dvResult, i, "insert_time");
                    listTable2.Add(new Tuple<string, Channel>(insertTime, chl));
                }

                foreach (var listChl in listTable2
                                        .GroupBy(table => { return table.Item1; }))
                {
                    List<Channel> listSub = new List<Channel>();
                    foreach (Tuple<string, Channel> item in listChl)
                    {
                        listSub.Add(item.Item2);
                    }

                    // Adding 0x100000000 sets bit 32 to mark this group for a set request.
                    // OnRespChlParal adds the same offset when bSet is true.
                    long nKey = 0x100000000 + ((long)listSub[0].UnitID << 16) + listSub[0].ChlID;
                    row.DicParalChl[nKey] = listSub;
                }
            }

            //发送设置
            if (row.DicParalChl.Count <= 0)
            {
                // With no groups, the chain goes straight to Move: ZWJ_To_8X rows continue with
                // history, and all others move test data.
                LogFile.LogHit(string.Format("设备{0}无并联", row.DevId));
                SetStatus(row, UpdateZwjStatus.type.Move, "");
                if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_To_8X)
                {
                    RunHisContinue8X(row);
                    return;
                }
                RunMoveTestData(row);
                return;
            }

            foreach (var item in row.DicParalChl)
            {
                RunSendSingleChlParal(item.Key, item.Value);
                // Sends are spaced one second apart, so ten groups take about ten seconds before
                // the timeout thread starts.
                Thread.Sleep(1000);
            }

            // One timeout thread covers every parallel request in the batch.
            StartTimeOutThread(row);
        }
        /// <summary>
        /// Uses bit 32 of the key to choose the request. Marked keys send the whole list as a set
        /// request. Unmarked keys send a delete carrying the first channel, with the other channels
        /// attached to it.
        /// </summary>
        private void RunSendSingleChlParal(long nKey, List<Channel> listChl)
        {
            if (nKey >> 32 == 1)
            {
                _client.SendSetParalDB(listChl);
            }
            else
            {
                // The first channel's ParallChls is cleared and refilled from the rest of the
                // list, so repeated sends do not add duplicates.
                listChl[0].ParallChls.Clear();
                for (int i = 1; i < listChl.Count; ++i)
                {
                    listChl[0].ParallChls.Add(listChl[i]);
                }
                _client.SendDelParalDB(listChl[0]);
            }
        }

        /// <summary>
        /// Matches a set or delete reply to its pending group; bSet chooses whether the bit-32
        /// offset is added. Msg2 and Msg3 give the unit and channel of the group's first channel.
        /// </summary>
        protected void OnRespChlParal(NetEvent e, bool bSet, bool bResult)
        {
            if (!_isRunningUpdate) return;		//如果运行状态在停止状态，
            //处理完成
            if (_isUpdateFinished) return;

            UpdateDevInfo row = LookForRow(e.DevID, true);
            if (row == null)
            {
                return;
            }

            if (row.UpgradeStatus != UpdateZwjStatus.type.ChlParal)
            {
                return;
            }

            // The unboxing casts require Msg2 and Msg3 to hold int values; any other boxed type
            // throws InvalidCastException.
            int nUnitID = (int)e.Msg2;
            int nChlID = (int)e.Msg3;
            long nKey = 0;
            if (bSet)
            {
                nKey = 0x100000000 + ((long)nUnitID << 16) + nChlID;
            }
            else
            {
                nKey = ((long)nUnitID << 16) + nChlID;
            }

            // A reply for a group that is not pending, such as a duplicate, is ignored.
            if (!row.DicParalChl.ContainsKey(nKey))
            {
                return;
            }

            // Failures are recorded, but the key is still cleared, so one failed group does not
            // stop the chain.
            if (!bResult)
            {
                row.DicFaildeParalChl[nKey] = row.DicParalChl[nKey];
            }

            row.DicParalChl.Remove(nKey);

            // When the last group is answered, the timeout thread is stopped and the chain moves
            // to Move, taking the same branch as the empty case in RunChlParal.
            if (row.DicParalChl.Count <= 0)
            {
                if (row.ThreadTimeOut != null && row.ThreadTimeOut.IsAlive)
                {
                    row.ThreadTimeOut.Abort();
                }
                SetStatus(row, UpdateZwjStatus.type.Move, "");
                if (row.UpdateTypee == UpdateDevInfo.UpdateType.ZWJ_To_8X)
                {
                    RunHisContinue8X(row);
                    return;
                }
                RunMoveTestData(row);
            }
        }

        /// <summary>
        /// Sends a move request for every channel in ListAllMoveChl, each with a temporary ID from
        /// 0 upward, and records each channel in DicMoveChl under that ID for replies and resends.
        /// An empty list sets Finish at once.
        /// </summary>
        private void RunMoveTestData(UpdateDevInfo row)
        {
            if (row.ListAllMoveChl.Count <= 0)
            {
                SetStatus(row, UpdateZwjStatus.type.Finish, "");
                return;
            }

            // The temporary IDs follow list order, so the third channel gets ID 2. Entries already
            // in DicMoveChl under the same IDs are overwritten, and entries under other IDs are
            // left in place.
            int nTempID = 0;
            foreach (Channel item in row.ListAllMoveChl)
            {
                RunSingleMoveTestData(row.NewDevType, item, nTempID, row.GuidMove);
                row.DicMoveChl[nTempID] = item;
                nTempID++;
            }

            // The retry count starts from zero for the move step, before the timeout thread begins
            // counting.
            row.RunTimeOutCount = 0;


            //启动超时线程
            StartTimeOutThread(row);
        }

        /// <summary>
        /// 超时重发一个通道的迁移
        /// </summary>
        private void RunSendMove(UpdateDevInfo row)
        {
            // DevSourceID is used both as the DicMoveChl key and as the temporary ID, so the
            // resend reuses the ID from RunMoveTestData. The dictionary indexer throws
            // KeyNotFoundException if DevSourceID was never assigned there.
            RunSingleMoveTestData(row.NewDevType, row.DicMoveChl[row.DevSourceID], row.DevSourceID, row.GuidMove);
        }
    }
}
