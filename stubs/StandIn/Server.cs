// Stand-in for the battery-test server and the middle machines it commands (not the real server):
// an in-process server registered under an address, holding devices, channels and the database tables
// the upgrade module reads; it answers the clients' commands from that state on a background thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Common;
using Network;

namespace StandIn
{
    public partial class Server : IDisposable
    {
        private static readonly ConcurrentDictionary<string, Server> _running = new ConcurrentDictionary<string, Server>();

        private readonly List<OnLine> _clients = new List<OnLine>();
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        public string IP { get; private set; }
        public DataSet Db { get; } = new DataSet();
        public List<Machine> Machines { get; } = new List<Machine>();
        public bool AllowGetLastDfTime { get; set; } = true;
        public bool AllowNegativeRange { get; set; } = true;

        public Server(string ip)
        {
            IP = ip;
            CreateTables();
            new Thread(() => { foreach (var a in _queue.GetConsumingEnumerable()) a(); }) { IsBackground = true, Name = "StandIn.Server" }.Start();
            _running[ip] = this;
        }

        public static Server Find(string ip)
        {
            Server s;
            return ip != null && _running.TryGetValue(ip, out s) ? s : null;
        }

        public static DataTable Table(string ip, string name)
        {
            var s = Find(ip);
            if (s == null) throw new InvalidOperationException("no server at " + ip);
            lock (s.Db) return s.Db.Tables[name];
        }

        public IEnumerable<Device> Devices() { lock (Machines) return Machines.Select(m => m.Device).ToList(); }

        public IEnumerable<Channel> Channels() { lock (Machines) return Machines.SelectMany(m => m.Channels).ToList(); }

        public Machine FindMachine(DevType.type devType, ushort devID)
        {
            lock (Machines) return Machines.FirstOrDefault(m => m.Device.DevType == devType && m.Device.DevID == devID);
        }

        public bool Attach(OnLine client)
        {
            lock (_clients) _clients.Add(client);
            return true;
        }

        public void Detach(OnLine client)
        {
            lock (_clients) _clients.Remove(client);
        }

        // Queues an event for one client (or, with to == null, every main client) as the network thread would.
        public void Post(OnLine to, NetEvent e)
        {
            Enqueue(() =>
            {
                List<OnLine> targets;
                lock (_clients) targets = to != null ? _clients.Where(c => c == to).ToList() : _clients.OfType<Client>().Cast<OnLine>().ToList();
                LogFile.LogDebug("StandIn -> " + e.MsgType + " to " + targets.Count);
                foreach (var c in targets) c.Raise(e);
            });
        }

        public void Command(OnLine from, string cmd, object[] args)
        {
            LogFile.LogDebug(string.Format("StandIn <- {0} {1}", cmd, string.Join(", ", args.Select(a => a == null ? "null" : a.ToString()))));
            Enqueue(() => Handle(from, cmd, args));
        }

        // A stopped server takes nothing more, as a closed connection would.
        private void Enqueue(Action a)
        {
            try { _queue.Add(a); }
            catch (InvalidOperationException) { }
        }

        // Work the server or a machine does a moment later, on the server's thread.
        private void Later(int ms, Action work)
        {
            System.Threading.Tasks.Task.Delay(ms).ContinueWith(t => Enqueue(work));
        }

        partial void OnCommand(OnLine from, string cmd, object[] args, ref bool handled);

        private void Handle(OnLine from, string cmd, object[] args)
        {
            bool handled = false;
            try
            {
                OnCommand(from, cmd, args, ref handled);
            }
            catch (Exception ex)
            {
                LogFile.LogErr("StandIn: " + ex);
                handled = true;
            }
            if (!handled) LogFile.LogErr("StandIn: no answer for " + cmd);
        }

        public void Dispose()
        {
            Server s;
            _running.TryRemove(IP, out s);
            _queue.CompleteAdding();
            lock (Machines) Machines.ForEach(m => m.CloseTftp());
        }
    }
}
