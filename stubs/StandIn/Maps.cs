// Stand-in server: its map tables (bts612_chlmap, thermostat_map, multichl, adapter maps) and the answers
// to the re-map commands of a device that came back as a new type.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Common;
using Network;

namespace StandIn
{
    public partial class Server
    {
        // Map commands a test wants answered late: the first DropMaps PacketSendChlMap70 and adapter maps get no answer.
        public int DropMaps { get; set; }
        public int MapsReceived { get; private set; }
        public int AdapterMapsReceived { get; private set; }

        private static uint Uid(DevType.type type, int devID) { return ValueValidate.MakeDevUid((byte)type, devID); }

        // The server's tables: whole-number columns, then text columns.
        private static readonly string[][] Schema =
        {
            new[] { "bts612_chlmap", "dev_uid unit_id chl_map_id aux_chl_map_id real_chl_id chl_type", "" },
            new[] { "thermostat_map", "dev_uid thermostat_type thermostat_id floor_id unit_id chl_id", "" },
            new[] { "multichl", "dev_uid unit_id chl_id", "insert_time" },
            new[] { "adapter_map", "dev_uid unit_id chl_id", "guid signal" },
            new[] { "bus_index_map", "dev_uid unit_id chl_id bus_index", "" },
            new[] { "test", "dev_uid unit_id chl_id test_id steps", "start_time ndc_path barcode move_from adapter_xml adapter_map_xml" },
        };

        private void CreateTables()
        {
            foreach (var t in Schema)
            {
                var table = Db.Tables.Add(t[0]);
                foreach (var c in t[1].Split(' ')) table.Columns.Add(c, typeof(long)).DefaultValue = 0L;
                foreach (var c in t[2].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) table.Columns.Add(c, typeof(string)).DefaultValue = "";
            }
        }

        public void Insert(string table, Dictionary<string, object> values)
        {
            var t = Table(IP, table);
            lock (Db)
            {
                var r = t.NewRow();
                foreach (var kv in values) r[kv.Key] = kv.Value;
                t.Rows.Add(r);
            }
        }

        private DataRow[] Rows(string table, string filter)
        {
            var t = Table(IP, table);
            lock (Db) return t.Select(filter);
        }

        private void Delete(IEnumerable<DataRow> rows)
        {
            lock (Db) foreach (var r in rows.ToList()) r.Delete();
        }

        // Gives the rows of the old type to the new type too (the old rows stay).
        public void CopyDevUid(string table, DevType.type oldType, DevType.type newType, int devID)
        {
            Delete(Rows(table, "dev_uid = " + Uid(newType, devID)));
            foreach (var r in Rows(table, "dev_uid = " + Uid(oldType, devID)))
            {
                var values = r.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c]);
                values["dev_uid"] = (long)Uid(newType, devID);
                Insert(table, values);
            }
        }

        // The server answers a moment after the command, once its tables are written: by then the sender has gone on
        // (a timeout thread that sent a map again has started its next timeout, which the answer stops).
        private void Answer(NetEvent.type type, DevType.type devType, ushort devID, object msg1 = null, object msg2 = null, object msg3 = null)
        {
            Later(20, () => Post(null, new NetEvent { MsgType = type, DevType = (byte)devType, DevID = devID, Msg1 = msg1, Msg2 = msg2, Msg3 = msg3 }));
        }

        partial void OnMapCommand(string cmd, object[] args, ref bool handled)
        {
            handled = true;
            switch (cmd)
            {
                case "SetChlMapDb":
                {
                    // The new device's channel map becomes the given one; the device's thermostat rows of its
                    // previous type move to the new type with it.
                    var type = (DevType.type)args[0];
                    var id = (ushort)args[1];
                    Delete(Rows("bts612_chlmap", "dev_uid = " + Uid(type, id)));
                    foreach (PacketSetChlMapDb.ChlMap m in (List<PacketSetChlMapDb.ChlMap>)args[3])
                        Insert("bts612_chlmap", new Dictionary<string, object> { { "dev_uid", Uid(type, id) }, { "unit_id", m.UnitIDMap },
                            { "chl_map_id", m.ChlIDMap }, { "aux_chl_map_id", m.AuxChlIDMap }, { "real_chl_id", m.RealChlID } });
                    lock (Machines)
                        foreach (var old in Machines.Where(x => x.Device.DevID == id && x.Device.DevType != type))
                            foreach (var r in Rows("thermostat_map", "dev_uid = " + Uid(old.Device.DevType, id))) r["dev_uid"] = (long)Uid(type, id);
                    Answer(NetEvent.type.evtSendZwjSaveMapToSvr, type, id);
                    return;
                }
                case "Cmd":
                {
                    var p = (PacketSendChlMap70)args[0];
                    if (++MapsReceived <= DropMaps) return;
                    Answer(NetEvent.type.evtSaveDevMapToSvr, (DevType.type)p.DevType, p.DevID);
                    return;
                }
                case "TempMap":
                {
                    var type = (DevType.type)args[0];
                    var id = (ushort)args[1];
                    var items = (List<TempBoxMapItem>)args[2];
                    var action = (TempBoxMap.Action)args[3];
                    var other = (OtherDev.type)args[4];
                    foreach (var it in items)
                    {
                        Delete(Rows("thermostat_map", string.Format("dev_uid = {0} and thermostat_type = {1} and thermostat_id = {2} and floor_id = {3}",
                            Uid(type, id), (int)other, it.ThermostatID, it.FloorID)));
                        if (action == TempBoxMap.Action.AddOrUpd)
                            Insert("thermostat_map", new Dictionary<string, object> { { "dev_uid", Uid(type, id) }, { "thermostat_type", (int)other },
                                { "thermostat_id", it.ThermostatID }, { "floor_id", it.FloorID }, { "unit_id", it.UnitID }, { "chl_id", it.ChlID } });
                    }
                    if (action == TempBoxMap.Action.Remove && items.Count == 0)
                        Delete(Rows("thermostat_map", string.Format("dev_uid = {0} and thermostat_type = {1}", Uid(type, id), (int)other)));
                    var first = items.FirstOrDefault() ?? new TempBoxMapItem();
                    object resp = DevType.IsPlus(type)
                        ? (object)new BTSPLUS.TRespThermostat { DevType = (uint)other, Operation = (uint)action,
                            Thermostat = new BTSPLUS.TThermostat { ThermostatID = (uint)first.ThermostatID, FloorID = (uint)first.FloorID } }
                        : new BTSCS.ProtocSetTempMapResp { OtherDevType = (uint)other, Type = (uint)action, ThermostatID = (uint)first.ThermostatID, FloorID = (uint)first.FloorID };
                    Answer(NetEvent.type.evtGetDevTempMap, type, id, 0u, resp);
                    return;
                }
                case "SetMapPlus":
                    Answer(NetEvent.type.evtSaveDevMapToSvr, (DevType.type)args[0], (ushort)args[1]);
                    return;
                case "AdapterMapPlus":
                    if (++AdapterMapsReceived <= DropMaps) return;
                    Answer(NetEvent.type.evtDigFormSaveMapToSvr, (DevType.type)args[0], (ushort)args[1]);
                    return;
                case "SetParalDB":
                {
                    var chls = (List<Channel>)args[0];
                    string group = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    foreach (var c in chls)
                        Insert("multichl", new Dictionary<string, object> { { "dev_uid", Uid(c.DevType, c.DevID) }, { "unit_id", c.UnitID },
                            { "chl_id", c.ChlID }, { "insert_time", group } });
                    Answer(NetEvent.type.evtConfigZwjChlParalFinished, chls[0].DevType, chls[0].DevID, 0u, chls[0].UnitID, chls[0].ChlID);
                    return;
                }
                case "DelParalDB":
                {
                    var c = (Channel)args[0];
                    foreach (var x in new[] { c }.Concat(c.ParallChls))
                        Delete(Rows("multichl", string.Format("dev_uid = {0} and unit_id = {1} and chl_id = {2}", Uid(x.DevType, x.DevID), x.UnitID, x.ChlID)));
                    Answer(NetEvent.type.evtConfigDevChlParalFinished, c.DevType, c.DevID, 0u, c.UnitID, c.ChlID);
                    return;
                }
                case "UpgradeMove":
                {
                    var to = (Channel)args[1];
                    Answer(NetEvent.type.evtSetZwjChlGroupFinished, to.DevType, to.DevID, 0u, 0, (int)args[3]);
                    return;
                }
            }
            handled = false;
        }
    }
}
