// Stands in for an access-control board, speaking the line protocol of stubs/TcpClass.cs (one
// UTF-8 JSON object per line): status on connect, an event per swipe, commands received kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class Board : IDisposable
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private volatile bool stopped;

        public string SerialNo { get; }
        /// <summary>How far the board's clock is from this machine's; SetTime sets it.</summary>
        public TimeSpan ClockOffset { get; set; } = TimeSpan.Zero;
        public DateTime Now => DateTime.Now + ClockOffset;
        /// <summary>Every command line received, in order. Lock it to read.</summary>
        public List<JObject> Commands { get; } = new List<JObject>();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public Board(string host, int port, string sn)
        {
            SerialNo = sn;
            IPAddress addr = IPAddress.TryParse(host, out IPAddress a) ? a : Dns.GetHostAddresses(host)[0];
            listener = new TcpListener(addr, port);
        }

        public Board Start()
        {
            listener.Start();
            Console.WriteLine("board " + SerialNo + " listening on " + listener.LocalEndpoint);
            new Thread(AcceptLoop) { IsBackground = true, Name = "board accept" }.Start();
            return this;
        }

        private void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch (Exception) { return; }
                // The status goes out before the client can get any event.
                try { Send(c, new JObject { { "type", "status" }, { "sn", SerialNo }, { "indexCmd", 0 }, { "time", Fmt(Now) } }); }
                catch (Exception) { c.Close(); continue; }
                lock (clients) clients.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true, Name = "board client" }.Start();
            }
        }

        private void Serve(TcpClient c)
        {
            try
            {
                StreamReader reader = new StreamReader(c.GetStream(), new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    Console.WriteLine("board " + SerialNo + " <- " + line);
                    JObject cmd;
                    using (JsonTextReader r = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None })
                        cmd = JObject.Load(r);
                    lock (Commands) Commands.Add(cmd);
                    if ((string)cmd["cmd"] == "SetTime")
                        ClockOffset = DateTime.ParseExact((string)cmd["time"], TimeFormat, CultureInfo.InvariantCulture) - DateTime.Now;
                }
            }
            catch (Exception e) when (!stopped && !(e.InnerException is ThreadAbortException)) { Console.WriteLine("board " + SerialNo + " client error: " + e.Message); }
            catch (Exception) { }
            finally
            {
                lock (clients) clients.Remove(c);
                c.Close();
            }
        }

        /// <summary>Sends a record event (etype 1) for the card to every connected client.</summary>
        public void Swipe(string card, int eventType = 10)
        {
            JObject ev = new JObject { { "type", "event" }, { "etype", 1 }, { "eventType", eventType } };
            ev["value"] = long.TryParse(card, out long n) ? new JValue(n) : new JValue(card);
            ev["cardIndex"] = 0;
            ev["apb"] = 0;
            ev["time"] = Fmt(Now);
            TcpClient[] all;
            lock (clients) all = clients.ToArray();
            foreach (TcpClient c in all)
            {
                try { Send(c, ev); } catch (Exception e) { Console.WriteLine("board " + SerialNo + " swipe not sent: " + e.Message); }
            }
            Console.WriteLine("board " + SerialNo + " swipe " + card + " to " + all.Length + " client(s)");
        }

        private static void Send(TcpClient c, JObject o)
        {
            byte[] b = Encoding.UTF8.GetBytes(o.ToString(Formatting.None) + "\n");
            lock (c) c.GetStream().Write(b, 0, b.Length);
        }

        private static string Fmt(DateTime t) => t.ToString(TimeFormat, CultureInfo.InvariantCulture);

        public void Stop()
        {
            stopped = true;
            try { listener.Stop(); } catch (Exception) { }
            lock (clients)
            {
                foreach (TcpClient c in clients) c.Close();
                clients.Clear();
            }
        }

        public void Dispose() => Stop();
    }
}
