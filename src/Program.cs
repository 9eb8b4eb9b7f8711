/*
 * Runs as a console host. Main prepares the database and checks verification. Start then loads the
 * platform address, starts the access control board, connects each stored HS terminal, schedules
 * the periodic jobs and opens an HTTP listener on port 3267 for device pushes. It then reads
 * commands from standard input until input ends. Each command line is "class method json" and is
 * passed to Logic.Execute; each push is answered on its own thread.
 */
using cysarex.Service;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Timers;

namespace cysarex
{
    /// <summary>
    /// 程序入口。页面前端不在源码中，这里以控制台命令代替：每行 "类名 方法名 json"。
    /// </summary>
    class Program
    {
        public static string PATH = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// 平台地址
        /// </summary>
        public static string Url;

        public static List<Equipment.AccessControlMotherboard> MotherboardS = new List<Equipment.AccessControlMotherboard>();

        public static List<Equipment.FaceRecognitionHs> FaceRecognitionHs = new List<Equipment.FaceRecognitionHs>();

        /// <summary>
        /// 上一次接受的打卡时间（秒）
        /// </summary>
        public static int FaceRecognitionPushDate = 0;

        public static System.Timers.Timer DisposableTimer = new System.Timers.Timer();

        /// <summary>
        /// 设备推送的监听（端口3267）
        /// </summary>
        public static HttpListener Listener;

        private static readonly List<System.Timers.Timer> Timers = new List<System.Timers.Timer>();

        [STAThread]
        static void Main()
        {
            // A missing database file is created by running the SyrilinDb.sql script from the
            // program folder.
            if (!File.Exists(DB.Source))
                DB.ExecuteNonQuery(File.ReadAllText(PATH + "SyrilinDb.sql"));
            JObject verification = Logic.Verification();
            // Only code 1 lets the program start; otherwise the msg is printed and Main returns.
            if (Convert.ToInt32(verification["code"]) != 1)
            {
                Console.WriteLine(verification["msg"]);
                return;
            }
            Start();
        }

        public static void Start()
        {
            Url = Fun.JsonO(DB.GetConfig("basicParameter"))["Url"].ToString();
            new Controller.AccessControlMotherboard().Start();
            foreach (JObject row in Fun.JsonA(DB.Select("equipment_face_recognition_hs")))
            {
                Equipment.FaceRecognitionHs equipment = new Equipment.FaceRecognitionHs();
                // A device that does not answer is still added to the list; its later Get and Set
                // calls then fail through IsConnect.
                equipment.Connect(row["ip"].ToString());
                FaceRecognitionHs.Add(equipment);
            }
            // Each job runs once right away on its own thread and then on a timer. 10 minutes is
            // 600000 ms, and 24*60 minutes is one day, 86400000 ms.
            Every(10, Logic.UploadAttendance, Logic.UploadAttendance);
            Every(10, Logic.ObtainPersonnel, Logic.ObtainPersonnel);
            Every(1, Logic.DeviceHeartBeatYfThirdParty, Logic.DeviceHeartBeatYfThirdParty);
            Every(24 * 60, Logic.OverdueClearanceRealTimeFace, Logic.OverdueClearanceRealTimeFace);
            Listen();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Limiting the split to three parts keeps spaces inside the json. "Personnel Save
                // {"a": 1}" splits into Personnel, Save and {"a": 1}, and missing parts are passed
                // as empty strings.
                string[] command = line.Trim().Split(new[] { ' ' }, 3);
                if (command[0] == "")
                    continue;
                try
                {
                    Console.WriteLine(new Logic().Execute(command[0], command.Length > 1 ? command[1] : "", command.Length > 2 ? command[2] : ""));
                }
                catch (Exception e)
                {
                    // A failing command prints its innermost exception message, and the loop goes
                    // on to the next line.
                    Console.WriteLine("执行失败: " + line + ": " + e.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// 定时任务：每隔 minutes 分钟执行一次，启动时先在线程中执行一次
        /// </summary>
        private static void Every(double minutes, ElapsedEventHandler handler, ThreadStart once)
        {
            System.Timers.Timer timer = new System.Timers.Timer(minutes * 60000);
            timer.Elapsed += handler;
            timer.Start();
            // Kept in a static list so the timers stay referenced for the life of the program.
            Timers.Add(timer);
            new Thread(once).Start();
        }

        /// <summary>
        /// 接收设备推送
        /// </summary>
        private static void Listen()
        {
            Listener = new HttpListener();
            Listener.Prefixes.Add("http://*:3267/");
            Listener.Start();
            new Thread(() =>
            {
                // GetContext throws once the listener is stopped or closed, and the catch then
                // ends this loop.
                while (Listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = Listener.GetContext();
                        // Each request gets its own thread, so a slow handler does not hold up
                        // accepting the next one.
                        new Thread(() => Answer(context)).Start();
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private static void Answer(HttpListenerContext context)
        {
            string answer;
            try
            {
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/yf/heart_beat":
                        // Heartbeat bodies are form-encoded, and only deviceKey (yf) or mac
                        // (topsee) is taken from them; push bodies are passed on raw.
                        Logic.FaceRecognitionYfHeartBeat(Fun.ParamsToJson(body)["deviceKey"].ToString());
                        break;
                    case "/yf/push":
                        Logic.FaceRecognitionYfPush(body);
                        break;
                    case "/topsee/heart_beat":
                        Logic.FaceRecognitionHeartBeat(Fun.ParamsToJson(body)["mac"].ToString());
                        break;
                    case "/topsee/push":
                        Logic.FaceRecognitionPush(body);
                        break;
                    default:
                        // Unknown paths land in the catch below, so the device still gets a JSON
                        // reply with code 0.
                        throw new ArgumentException("未知接口 " + context.Request.Url.AbsolutePath);
                }
                answer = Fun.re_str("成功");
            }
            catch (Exception e)
            {
                Console.WriteLine("推送处理失败: " + e.GetBaseException().Message);
                answer = Fun.re_str(e.GetBaseException().Message, 0);
            }
            // Every request, whether handled or failed, is answered with a UTF-8 JSON body, and
            // the response is then closed.
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// 调用页面方法：打印 name(data)
        /// </summary>
        public static void ExecuteJavascript(string name, string data)
        {
            // Prints the call as text, so name "show" with data "1" prints show(1).
            Console.WriteLine(name + "(" + data + ")");
        }
    }
}
