// The host's part: start the stand-in server from a devices file, connect, open the upgrade window.
// Example.exe <devices file> <device type> <device IDs, comma separated> [Smooth8X <8X device type> | reserve <fixture ID> | continue]
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Common;
using Upgrade;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string svrIP = ConfigurationManager.AppSettings["ServerIP"] ?? "127.0.0.1";
        StandIn.Server.Start(svrIP, args[0]);
        var client = new Network.Client();
        client.Connect(svrIP);

        var devType = (DevType.type)Enum.Parse(typeof(DevType.type), args[1]);
        var ids = args[2].Split(',').Select(ushort.Parse).ToList();
        string mode = args.Length > 3 ? args[3] : "";
        if (mode == "continue")
        {
            // Batch history continuation of the listed devices' channels, as the host runs it.
            var his = new HisContinueMultLoading(new SysConfigParam(), client, ids.SelectMany(id => client.LookForChls(devType, id)).ToList());
            his.InitAllTask();
            his.RunAllTask();
            foreach (var task in his.ListTask)
                Console.WriteLine("{0}: {1} {2}", task, task.StatusStr, task.LoadErrCode);
            return;
        }
        // The client opens the window again whenever the user asks (e.g. recovery after a backup).
        do
        {
            var form = new ZwjUpdateAll(client, devType, ids);
            form.Upgrade.SvrIP = svrIP;
            form.Upgrade.OnUpgradeResult += (s, e) => Console.WriteLine("upgrade result: fixture {0}, success {1}, {2}", e.FixID, e.Success, e.ErrCode);
            if (mode == "Smooth8X")
            {
                form.Upgrade.Typee = ZwjUpgrade.Type.Smooth8X;
                form.NewDevType = (DevType.type)Enum.Parse(typeof(DevType.type), args[4]);
            }
            else if (mode == "reserve")
            {
                Reserve(form, int.Parse(args[4]));
            }
            Application.Run(form);
        } while (mode != "reserve" && MessageBox.Show("Open the upgrade window again?", "Example", MessageBoxButtons.YesNo) == DialogResult.Yes);
    }

    // Reserved upgrade: the window hides once the package is checked; the host keeps it and starts it
    // when its fixture is ready. Enter on the console leaves (asking while a task waits or runs).
    static void Reserve(ZwjUpdateAll form, int fixture)
    {
        var logic = new AppointmentUpgradeLogic();
        var list = new List<Form>();
        object wnd = null;
        logic.actSendTipEver = (fix, level, text) => Console.WriteLine("fixture {0}: {1}", fix, text);
        form.Upgrade.Typee = ZwjUpgrade.Type.reserve;
        form.Upgrade.FixID = fixture;
        form.OnAddTask += (s, e) => { if (logic.OnAddUpgradeZwjTask_Isrepeat(form, list)) list.Add(form); };
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (s, e) =>
        {
            if (list.Count > 0 && wnd == null && form.Upgrade.Typee == ZwjUpgrade.Type.reserveWait)
                logic.CheckProToUpdate(true, fixture, ref list, ref wnd, id => true);
            logic.CheckProUpdating(list, fixture, ref wnd);
            if (form.Upgrade.Typee == ZwjUpgrade.Type.reserveRunning && timer.Tag == null) Console.WriteLine("fixture {0}: task started", timer.Tag = fixture);
        };
        timer.Start();
        new Thread(() =>
        {
            Console.ReadLine();
            form.Invoke(new Action(() =>
            {
                bool presence = false;
                if (!logic.UpgradeAllowDispose(list, false, ref presence)) return;
                logic.ClearUpgrade(ref list);
                Application.Exit();
            }));
        }) { IsBackground = true }.Start();
    }
}
