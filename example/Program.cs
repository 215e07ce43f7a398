// The host's part: start the stand-in server from a devices file, connect, open the upgrade window.
// Example.exe <devices file> <device type> <device IDs, comma separated> [Smooth8X <8X device type>]
using System;
using System.Configuration;
using System.Linq;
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
        // The client opens the window again whenever the user asks (e.g. recovery after a backup).
        do
        {
            var form = new ZwjUpdateAll(client, devType, ids);
            form.Upgrade.SvrIP = svrIP;
            if (args.Length > 4 && args[3] == "Smooth8X")
            {
                form.Upgrade.Typee = ZwjUpgrade.Type.Smooth8X;
                form.NewDevType = (DevType.type)Enum.Parse(typeof(DevType.type), args[4]);
            }
            Application.Run(form);
        } while (MessageBox.Show("Open the upgrade window again?", "Example", MessageBoxButtons.YesNo) == DialogResult.Yes);
    }
}
