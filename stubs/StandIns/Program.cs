// Stand-ins for the parties outside cysarex that can't be had here: the project platform, a Yf
// face terminal and an access-control board. Run as `mono StandIns.exe MODE ...`; the tests start
// the same classes in-process.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace StandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 && !(args.Length == 2 && args[0] == "platform"))
            {
                Console.Error.WriteLine("usage: StandIns platform PORT [seed.json] | yf PORT KEY [HOST] | board PORT SN [HOST]");
                return 2;
            }
            int port = int.Parse(args[1]);
            string host = args.Length > 3 ? args[3] : "127.0.0.1";
            switch (args[0])
            {
                case "platform":
                    new Platform(port, args.Length > 2 ? args[2] : null).Start();
                    break;
                case "yf":
                    new YfTerminal(host, port, args[2]).Start();
                    break;
                case "board":
                    Board board = new Board(host, port, args[2]);
                    board.Start();
                    // Each typed line is a card number, optionally followed by the event type.
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length > 0)
                            board.Swipe(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 10);
                    }
                    break;
                default:
                    Console.Error.WriteLine("unknown mode " + args[0]);
                    return 2;
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    static class Http
    {
        /// <summary>
        /// Listens at the prefix and hands each request to the handler on a pool thread.
        /// </summary>
        public static HttpListener Serve(string prefix, Action<HttpListenerContext> handle)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => handle(ctx));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Adds the fields of a form body to form (a field already there is kept), values unescaped.
        /// </summary>
        public static Dictionary<string, string> Form(string text, Dictionary<string, string> form)
        {
            foreach (var part in text.Split('&'))
            {
                int eq = part.IndexOf('=');
                string key = eq < 0 ? part : part.Substring(0, eq);
                if (part != "" && !form.ContainsKey(key)) form[key] = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1));
            }
            return form;
        }
    }
}
