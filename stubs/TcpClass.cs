// Stands in for the board vendor's TCP SDK (TcpClass.Controller), with only what
// Equipment/AccessControlMotherboard.cs uses. Its wire format is a line protocol of its own: one
// UTF-8 JSON object per line. The board sends {"type":"status",...} and {"type":"event",...};
// each command goes to the board as {"cmd":NAME, ...its arguments}.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TcpClass.Controller
{
    public delegate void RxTxDataHandler(byte[] buff, int len, bool isSend);
    public delegate void AcsEventHandler(RAcsEvent e);
    public delegate void AcsStatusHandler(RAcsStatus e);

    public class RAcsEvent
    {
        public DateTime Datetime;
        public byte EType, EventType, AntiPassBackValue; // EType: 1 record, 2 alarm, 3 card anti-passback
        public uint Value, CardIndex;                    // Value is the card number
    }

    public class RAcsStatus { public string SerialNo; public int IndexCmd; public DateTime Datetime; }

    public class TSystemOption { public byte Mode; }

    public interface ITCPNet
    {
        event RxTxDataHandler OnRxTxDataEvent;
        bool Open(string ip, int port, int timeoutMs);
        bool WriteLine(string line);
        string ReadLine(); // null once the connection is gone
    }

    public class ClassTcpClientWorker : ITCPNet
    {
        public event RxTxDataHandler OnRxTxDataEvent;
        private TcpClient client;
        private StreamReader reader;
        private readonly object writeLock = new object();

        public bool Open(string ip, int port, int timeoutMs)
        {
            TcpClient c = new TcpClient();
            try
            {
                IAsyncResult ar = c.BeginConnect(ip, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) throw new TimeoutException();
                c.EndConnect(ar);
                reader = new StreamReader(c.GetStream(), new UTF8Encoding(false));
                client = c;
                return true;
            }
            catch (Exception) { c.Close(); return false; }
        }

        public bool WriteLine(string line)
        {
            byte[] b = Encoding.UTF8.GetBytes(line + "\n");
            try { lock (writeLock) client.GetStream().Write(b, 0, b.Length); }
            catch (Exception) { client?.Close(); return false; }
            OnRxTxDataEvent?.Invoke(b, b.Length, true);
            return true;
        }

        public string ReadLine()
        {
            string line = null;
            try { line = reader?.ReadLine(); } catch (Exception) { }
            if (line == null) { client?.Close(); return null; }
            byte[] b = Encoding.UTF8.GetBytes(line + "\n");
            OnRxTxDataEvent?.Invoke(b, b.Length, false);
            return line;
        }
    }

    /// <summary>Commands that may be sent at any time; TTCPController's ctor binds them to its connection.</summary>
    public class TTCPPullCommand
    {
        internal Func<JObject, bool> Send = o => false;
        public bool SetTime(DateTime time) => Send(TTCPController.Cmd("SetTime", "time", TTCPController.Fmt(time)));
        public bool SetCardAPB(uint cardIndex, byte apb) => Send(TTCPController.Cmd("SetCardAPB", "cardIndex", cardIndex, "apb", apb));
    }

    public class TTCPController
    {
        public event AcsEventHandler OnEventHandler;
        public event AcsStatusHandler OnStatusHandler;
        public TSystemOption SystemOption = new TSystemOption();
        private readonly ITCPNet net;
        private volatile bool connected;
        private byte lastError;

        public TTCPController(ITCPNet net, TTCPPullCommand pull)
        {
            this.net = net;
            if (pull != null) pull.Send = Send;
        }

        internal static string Fmt(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        internal static JObject Cmd(string name, params object[] args)
        {
            JObject o = new JObject { { "cmd", name } };
            for (int i = 0; i < args.Length; i += 2) o[(string)args[i]] = args[i + 1] == null ? JValue.CreateNull() : JToken.FromObject(args[i + 1]);
            return o;
        }

        /// <summary>Connects on a background thread (one try) and reads the board's lines until it drops.</summary>
        public void OpenIP(string ip, int port, int localPort)
        {
            new Thread(() =>
            {
                if (!net.Open(ip, port, 3000)) { Console.WriteLine("board " + ip + ":" + port + " not reachable"); return; }
                connected = true;
                string line;
                while ((line = net.ReadLine()) != null)
                {
                    try { Dispatch(line); }
                    catch (Exception e) { Console.WriteLine("board " + ip + " line failed: " + line + "\n" + e); }
                }
                connected = false;
                Console.WriteLine("board " + ip + ":" + port + " disconnected");
            }) { IsBackground = true, Name = "board " + ip }.Start();
        }

        private void Dispatch(string line)
        {
            if (line.Trim().Length == 0) return;
            JObject o;
            using (JsonTextReader r = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None })
                o = JObject.Load(r);
            string ts = (string)o["time"];
            DateTime time = ts == null ? DateTime.Now : DateTime.ParseExact(ts, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if ((string)o["type"] == "status")
                OnStatusHandler?.Invoke(new RAcsStatus { SerialNo = (string)o["sn"], IndexCmd = (int?)o["indexCmd"] ?? 0, Datetime = time });
            else if ((string)o["type"] == "event")
                OnEventHandler?.Invoke(new RAcsEvent
                {
                    Datetime = time, EType = (byte?)o["etype"] ?? 1, EventType = (byte?)o["eventType"] ?? 0,
                    Value = (uint?)o["value"] ?? 0, CardIndex = (uint?)o["cardIndex"] ?? 0, AntiPassBackValue = (byte?)o["apb"] ?? 0,
                });
        }

        private bool Send(JObject cmd)
        {
            if (!connected || !net.WriteLine(cmd.ToString(Formatting.None))) { lastError = 4; return false; } // UnConnect
            lastError = 0;
            return true;
        }

        public byte LastError() => lastError;

        public bool SetTime(DateTime time) => Send(Cmd("SetTime", "time", Fmt(time)));

        public bool AddTimeZone(int index, int dayType, DateTime startTime, DateTime endTime, int weekMask,
            bool holiday, int group, DateTime endDate, int status) =>
            Send(Cmd("AddTimeZone", "index", index, "dayType", dayType, "startTime", Fmt(startTime), "endTime", Fmt(endTime),
                "weekMask", weekMask, "holiday", holiday, "group", group, "endDate", Fmt(endDate), "status", status));

        public bool AddCard2Door(TSystemOption option, uint index, string name, uint card, string password,
            int door, int timeZone, DateTime endDate) =>
            Send(Cmd("AddCard2Door", "option", option?.Mode ?? 0, "index", index, "name", name, "card", card,
                "password", password, "door", door, "timeZone", timeZone, "endDate", Fmt(endDate)));
    }
}
