// Replaces the Tftp.Net library: a TFTP write client (RFC 1350 with the blksize option of RFC 2348),
// octet mode, DATA/ACK with retransmission, progress, finish and error events.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tftp.Net
{
    public enum TftpTransferMode { netascii, octet }

    public delegate void TftpEventHandler(ITftpTransfer transfer);
    public delegate void TftpProgressHandler(ITftpTransfer transfer, TftpTransferProgress progress);
    public delegate void TftpErrorHandler(ITftpTransfer transfer, TftpTransferError error);

    public class TftpTransferProgress
    {
        public long TransferredBytes { get; private set; }
        public long TotalBytes { get; private set; }

        public TftpTransferProgress(long transferred, long total)
        {
            TransferredBytes = transferred;
            TotalBytes = total;
        }
    }

    /// <summary>
    /// Tftp.Net declares this as an abstract base with separate error kinds. Here it is a concrete
    /// class holding only a message, so a server error packet and a timeout both reach OnError as
    /// plain text.
    /// </summary>
    public class TftpTransferError
    {
        private readonly string _message;

        public TftpTransferError(string message) { _message = message; }

        public override string ToString() { return _message; }
    }

    /// <summary>
    /// The Tftp.Net interface has more members than this one, including a retry timeout, a retry
    /// count, Cancel and Dispose. In this stub the one-second timeout and five attempts in
    /// WriteTransfer are fixed, and a started transfer cannot be cancelled.
    /// </summary>
    public interface ITftpTransfer
    {
        event TftpProgressHandler OnProgress;
        event TftpEventHandler OnFinished;
        event TftpErrorHandler OnError;
        string Filename { get; }
        int BlockSize { get; set; }
        TftpTransferMode TransferMode { get; set; }
        void Start(Stream data);
    }

    public class TftpClient
    {
        private readonly IPEndPoint _remote;

        public TftpClient(IPAddress ip, int port) { _remote = new IPEndPoint(ip, port); }

        public ITftpTransfer Upload(string filename) { return new WriteTransfer(_remote, filename); }

        private class WriteTransfer : ITftpTransfer
        {
            private const int Retries = 5;
            private const int TimeoutMs = 1000;
            private readonly IPEndPoint _remote;

            public event TftpProgressHandler OnProgress;
            public event TftpEventHandler OnFinished;
            public event TftpErrorHandler OnError;
            public string Filename { get; private set; }
            public int BlockSize { get; set; } = 512;
            public TftpTransferMode TransferMode { get; set; } = TftpTransferMode.octet;

            public WriteTransfer(IPEndPoint remote, string filename)
            {
                _remote = remote;
                Filename = filename;
            }

            public void Start(Stream data)
            {
                new Thread(() => Run(data)) { IsBackground = true }.Start();
            }

            private void Run(Stream data)
            {
                try
                {
                    using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                    {
                        udp.Client.ReceiveTimeout = TimeoutMs;
                        var wrq = new MemoryStream();
                        wrq.Write(new byte[] { 0, 2 }, 0, 2);
                        foreach (var s in new[] { Filename, TransferMode.ToString(), "blksize", BlockSize.ToString() })
                        {
                            var b = Encoding.ASCII.GetBytes(s);
                            wrq.Write(b, 0, b.Length);
                            wrq.WriteByte(0);
                        }
                        IPEndPoint peer = _remote;
                        byte[] reply = Exchange(udp, wrq.ToArray(), ref peer, 0, true);
                        int blockSize = 512;
                        if (reply[1] == 6) // OACK
                        {
                            string[] opts = Encoding.ASCII.GetString(reply, 2, reply.Length - 2).Split('\0');
                            for (int i = 0; i + 1 < opts.Length; i += 2)
                                if (opts[i].ToLowerInvariant() == "blksize") blockSize = int.Parse(opts[i + 1]);
                        }
                        long total = data.Length, sent = 0;
                        var buf = new byte[blockSize];
                        ushort block = 0;
                        int n;
                        do
                        {
                            n = 0;
                            int r;
                            while (n < blockSize && (r = data.Read(buf, n, blockSize - n)) > 0) n += r;
                            block++;
                            var pkt = new byte[4 + n];
                            pkt[1] = 3;
                            pkt[2] = (byte)(block >> 8);
                            pkt[3] = (byte)block;
                            Array.Copy(buf, 0, pkt, 4, n);
                            Exchange(udp, pkt, ref peer, block, false);
                            sent += n;
                            OnProgress?.Invoke(this, new TftpTransferProgress(sent, total));
                        } while (n == blockSize);
                    }
                    OnFinished?.Invoke(this);
                }
                catch (Exception ex)
                {
                    OnError?.Invoke(this, new TftpTransferError(ex.Message));
                }
            }

            // Sends pkt until the peer acknowledges the block (or, for the request, answers with OACK/ACK 0).
            private static byte[] Exchange(UdpClient udp, byte[] pkt, ref IPEndPoint peer, ushort block, bool request)
            {
                for (int attempt = 0; attempt < Retries; attempt++)
                {
                    udp.Send(pkt, pkt.Length, peer);
                    DateTime until = DateTime.Now.AddMilliseconds(TimeoutMs);
                    while (DateTime.Now < until)
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] r;
                        try { r = udp.Receive(ref from); }
                        catch (SocketException) { break; }
                        if (r.Length < 4) continue;
                        if (r[1] == 5)
                            throw new IOException(string.Format("TFTP error {0}: {1}", (r[2] << 8) | r[3], Encoding.ASCII.GetString(r, 4, r.Length - 4).TrimEnd('\0')));
                        if (request && (r[1] == 6 || (r[1] == 4 && r[2] == 0 && r[3] == 0)))
                        {
                            peer = from;
                            return r;
                        }
                        if (!request && r[1] == 4 && ((r[2] << 8) | r[3]) == block) return r;
                    }
                }
                throw new TimeoutException("TFTP: no answer from " + peer);
            }
        }
    }
}
