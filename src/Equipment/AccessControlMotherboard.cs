/*
 * Wraps one access-control board reached over TCP at a given IP. The constructor builds a network
 * worker and a pull-command object, joins them in a controller, subscribes to its event and status
 * callbacks, then opens the connection. Each status callback marks the board linked, saves a
 * heartbeat record and corrects the board clock when it has drifted. Record events are throttled
 * by a push timestamp on cysarex.Program and passed to Logic.ClockIn. Initialization and AddCard
 * do nothing until a status has arrived, and they report failures to the system log through
 * showResult.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using cysarex.Service;

namespace Equipment
{
    /// <summary>
    /// 用于控制东部的门禁主板
    /// </summary>
    class AccessControlMotherboard
    {
        /// <summary>
        /// Controller built from Net and PullTCPCmd; the direct commands in Initialization and
        /// AddCard go through it, and each is followed by a LastError read.
        /// </summary>
        private TcpClass.Controller.TTCPController TCPClientWorker;
        /// <summary>
        /// Shared with the controller; the callbacks send their replies through it (SetCardAPB,
        /// SetTime) rather than through TCPClientWorker.
        /// </summary>
        private TcpClass.Controller.TTCPPullCommand PullTCPCmd;
        private TcpClass.Controller.ITCPNet Net;

        public string IP;

        /// <summary>
        /// Counter shown at the start of each ShowHexMsg line; it is incremented before use, so the
        /// first line shows 1.
        /// </summary>
        private int ShowIndex = 0;

        /// <summary>
        /// Set only by StatusHandler and never cleared here; it gates Initialization and AddCard.
        /// </summary>
        public bool link = false;

        private Controller.AccessControlMotherboard Motherboard=new Controller.AccessControlMotherboard();

        public AccessControlMotherboard(string ip)
        {
            IP = ip;

            PullTCPCmd = new TcpClass.Controller.TTCPPullCommand();
            Net = new TcpClass.Controller.ClassTcpClientWorker();
            Net.OnRxTxDataEvent += OnRxTxDataHandler;

            TCPClientWorker = new TcpClass.Controller.TTCPController(Net, PullTCPCmd);
            TCPClientWorker.OnEventHandler += EventHandler;
            TCPClientWorker.OnStatusHandler += StatusHandler;

            // Called last, after every handler is attached, so callbacks raised once the
            // connection is open find their subscribers.
            TCPClientWorker.OpenIP(ip, 8000, 23456);

        }

        public void OnRxTxDataHandler(byte[] buff, int len, bool isSend)
        {
        }

        /// <summary>
        /// 显示传输的数据
        /// </summary>
        /// <param name="buff"></param>
        /// <param name="len"></param>
        /// <param name="str"></param>
        public void ShowHexMsg(byte[] buff, int len, string str)
        {
            // Only the first len bytes are shown; a len larger than buff throws from
            // ConstrainedCopy. Example: bytes 0A FF with ShowIndex at 2 and str "Rx:" print "3
            // Rx:0A FF".
            byte[] bytes = new byte[len];
            Array.ConstrainedCopy(buff, 0, bytes, 0, len);
            string s = BitConverter.ToString(bytes).Replace("-", " ");
            ShowIndex++;
            str = ShowIndex.ToString() + "  " + str + s;
            Console.WriteLine(str);
        }

        /// <summary>
        /// 上传事件
        /// </summary>
        /// <param name="Event"></param>
        public void EventHandler(TcpClass.Controller.RAcsEvent Event)
        {
            string str;
            str = Event.Datetime.ToString();
            switch (Event.EType)
            {
                case 1: // Record
                    Int32 TimeType = 0;
                    // Event type 10 gives type 1, 11 gives type 2, and any other value keeps 0.
                    Int32 EventType = Convert.ToInt32(Event.EventType);
                    if (EventType == 10) TimeType = 1;//刷卡成功
                    if (EventType == 11) TimeType = 2;//刷卡成功

                    Console.WriteLine("----------------Event Time-----------:" + str);
                    // Throttle example: last push 1000 and interval 5 means an event at 1004 is
                    // dropped and one at 1005 is accepted and becomes the new baseline; dropped
                    // events leave the baseline unchanged.
                    Int32 NewTime = Convert.ToInt32(Fun.GetTimeStampTen());//上一次推送时间
                    Int32 ConfigTime = Convert.ToInt32(Fun.JsonO(DB.GetConfig("BasicSettings"))["FaceRecognitionIntervalTime"]);//间隔时间
                    if (NewTime >= cysarex.Program.FaceRecognitionPushDate + ConfigTime)
                    {
                        Console.WriteLine("-------频率正常，继续执行------");
                        cysarex.Program.FaceRecognitionPushDate = NewTime;
                    }
                    else
                    {
                        Console.WriteLine("-------频率过快，不执行以下代码------");
                        // Leaves the switch, so ClockIn is skipped for this event.
                        break;
                    }
                   
                    // faceId is sent empty because this path starts from a card record, whose
                    // number comes from Event.Value.
                    cysarex.Service.Logic.ClockIn(new JObject()
                    {
                        {"faceId",""},
                        {"card_no",Event.Value.ToString() },
                        {"type",TimeType}//识别类型
                    });
                    
                    break;
                // Alarm events are received but not acted on.
                case 2: // Alm
                    break;
                case 3: // CardAPB
                    // Sends the reported anti-passback value back for the same card index.
                    PullTCPCmd.SetCardAPB(Event.CardIndex, Event.AntiPassBackValue);
                    break;
            }
        }

        /// <summary>
        /// 上传状态
        /// </summary>
        /// <param name="Event"></param>
        public void StatusHandler(TcpClass.Controller.RAcsStatus Event)
        {
            link = true;

            // Every status, whatever its IndexCmd, rewrites the heartbeat with the local time in
            // yyyy-MM-dd HH:mm:ss form.
            Motherboard.Save(JsonConvert.SerializeObject(new JObject()
            {
                {"ip",IP },
                {"sn",Event.SerialNo },
                {"heart_beat_at",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
            }));

            // Example: board at 12:00:00 and PC at 12:00:15 gives 15 s of drift, at least 10 in
            // either direction, so the board is set to 12:00:19.
            if (Event.IndexCmd == 0)
            {
                //不同步，则进行同步
                if (Math.Abs((DateTime.Now - Event.Datetime).TotalSeconds) >= 10)
                    PullTCPCmd.SetTime(DateTime.Now.AddSeconds(4));
            }
        }

        /// <summary>
        /// 显示结果
        /// </summary>
        /// <param name="result"></param>
        /// <param name="lasterror"></param>
        public void showResult(string type,bool result, byte lasterror)
        {
            // A true result writes nothing; codes 1 to 5 get a specific message, and 0 or any
            // other code is logged as unknown.
            if (result == false)
            {
                string error = "";
                switch (lasterror)
                {
                    case 1: // ENumError.NotExists
                        error = "对象不存在 NotExists";
                        break;
                    case 2: // ENumError.DataErr
                        error = "数据超出边界 DataErr";
                        break;
                    case 3: // ENumError.Timeout
                        error = "操作超时 OutTime";
                        break;
                    case 4: // ENumError.UnConnect
                        error = "断开 UnLink ";
                        break;
                    case 5: // ENumError.ReceiveError
                        error = "返回数据错误 Receive data error";
                        break;
                    default: // 0
                        error ="未知错误 Unknow error";
                        break;

                }

                Fun.SystemLog("门禁主板指令错误",error,type+":"+IP);
            }
        }

        /// <summary>
        /// 通过AddCard2Door按照门的组合方式添加卡，远程用户通过直接增加卡
        /// 1.调用AddTimeZone增加对应门的时间段
        /// 2.调用AddCard2Door添加卡片；
        /// 3.设备，平台重启或掉电恢复后需要从新添加一次权限
        /// 
        /// </summary>
        public void Initialization()
        {
            // Returns silently before the first status callback, so no command is sent.
            if (!link) return;
            Boolean result = TCPClientWorker.SetTime(DateTime.Now);
            showResult("SetTime", result, TCPClientWorker.LastError());
            //index, typeday,starttime,endtime,rang,holidaygroup,weekModeId,actdata,enddata,status
            result = TCPClientWorker.AddTimeZone(0, 0, Convert.ToDateTime("2017-07-23 00:00:00"), Convert.ToDateTime("2017-07-23 23:59:00"), 0xFF, false, 1, Convert.ToDateTime("2030-01-01 18:10:00"), 0);
            // The OK line prints even when either command failed.
            showResult("AddTimeZone", result, TCPClientWorker.LastError()); Console.WriteLine("------------Initialization OK-------------");

        }
        public void AddCard(uint Index,string Name,uint CardNo)
        {
            if (!link) return;
            // Callers pass a 1-based index; an Index of 0 wraps to uint.MaxValue in the default
            // unchecked context.
            Boolean result = TCPClientWorker.AddCard2Door(TCPClientWorker.SystemOption, Index - 1, Name, CardNo, null, 1, 1, Convert.ToDateTime("2030-01-01 18:10:00"));
            showResult("AddCard", result, TCPClientWorker.LastError());
            // Printed whatever the result.
            Console.WriteLine("------------AddCard OK-------------:"+Name);
        }
    }
}
