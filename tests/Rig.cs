using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Common;
using Upgrade;

namespace Tests
{
    // ZwjUpgrade driven by a test parent, over a stand-in server started from a devices file.
    public class Rig : IDisposable
    {
        public readonly StandIn.Server Server;
        public readonly Network.Client Client = new Network.Client();
        public readonly TestParent Parent = new TestParent();
        public readonly ZwjUpgrade Upgrade;
        public readonly List<EventUpgradeResult> Results = new List<EventUpgradeResult>();

        public Rig(string devicesFile, ZwjUpgrade.Type type, DevType.type devType, params ushort[] ids)
        {
            Server = StandIn.Server.Start("127.0.0.1", devicesFile);
            Client.Connect("127.0.0.1");
            Upgrade = new ZwjUpgrade(Client, Parent) { SvrIP = "127.0.0.1", Typee = type };
            // Results is filled under a lock on itself, so a test can read it while the upgrade is
            // still adding to it.
            Upgrade.OnUpgradeResult += (s, e) => { lock (Results) Results.Add(e); };
            foreach (var id in ids) Upgrade.AddMiddleDevRow(Client.LookForDev(devType, id), true);
            // Each row is ready only when both its IP and its old version are non-empty; Until
            // fails the test after its default 15 seconds.
            Ui.Until(() => Upgrade.ListUpgradeInfo.All(r => r.DevIP != "" && r.OldVerStr != ""));
        }

        /// <summary>
        /// Single throws if no row, or more than one row, has this id.
        /// </summary>
        public UpdateDevInfo Row(int id) { return Upgrade.ListUpgradeInfo.Single(r => r.DevId == id); }

        // Starts as the window's OK button does; returns the message the parent was shown, if any.
        public string Start(string package)
        {
            // Null means StartUpgrade returned without throwing; a refused package can still
            // return null and report through Parent.Messages.
            try { Upgrade.StartUpgrade(package); }
            catch (Exception ex) { return ex.Message; }
            return null;
        }

        public void WaitDone() { Ui.Until(() => Upgrade.IsUpdateFinished, 30000); }

        public void Dispose()
        {
            // The upgrade is released before the server it talks to is stopped.
            Upgrade.Release();
            Server.Dispose();
        }

        // A stand-in firmware image: version line, MD5 of the payload, payload.
        public static byte[] Image(string version, string payload, bool corrupt = false)
        {
            byte[] body = Encoding.ASCII.GetBytes(payload);
            // The hash is taken before any corruption, as 32 hex digits with the dashes removed,
            // so a corrupt image carries the hash of the original payload.
            string md5 = BitConverter.ToString(MD5.Create().ComputeHash(body)).Replace("-", "");
            // Flipping the first byte (for "new firmware", the 'n') makes the body no longer match
            // its stored hash; an empty payload with corrupt set throws here.
            if (corrupt) body[0] ^= 0xFF;
            return Encoding.ASCII.GetBytes(version + "\n" + md5 + "\n").Concat(body).ToArray();
        }

        // An upgrade package <version>.zip with release/checkv.img and release/update/update.img.
        public static string Package(string version, byte[] image = null, string checkv = null)
        {
            // A fresh GUID folder per call lets several packages with the same version name exist
            // side by side.
            string dir = Path.Combine(Path.GetTempPath(), "pkg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, version + ".zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // checkv defaults to the version; passing a different one gives a zip whose name
                // and inner version disagree.
                using (var w = new StreamWriter(zip.CreateEntry("release/checkv.img").Open())) w.WriteLine(checkv ?? version);
                using (var s = zip.CreateEntry("release/update/update.img").Open())
                {
                    var img = image ?? Image(version, "firmware " + version);
                    s.Write(img, 0, img.Length);
                }
                using (var s = zip.CreateEntry("release/cross_update/u-boot.bin").Open())
                {
                    var boot = new byte[2048];
                    foreach (int i in new[] { 3, 7, 11, 15, 19, 27 }) boot[i] = 0xEA; // ARM vector table
                    s.Write(boot, 0, boot.Length);
                }
            }
            // The temp folder is left in place after the call.
            return path;
        }
    }
}
