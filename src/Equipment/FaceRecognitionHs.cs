/*
 * Wraps one HS face terminal reached through HsSdk. Connect records the address and keeps the
 * terminal handle. Every parameter getter and setter goes through Get or Set, which check
 * IsConnect first and fail softly. The person, count and stream calls use the handle directly, so
 * they need a successful Connect first. Getters return {code, msg} objects, with the raw device
 * value as msg on success.
 */
using System;
using System.IO;
using cysarex.Service;
using Newtonsoft.Json.Linq;

namespace Equipment
{
    /// <summary>
    /// HS 人脸识别设备
    /// </summary>
    class FaceRecognitionHs
    {
        /// <summary>
        /// The address this wrapper expects the terminal at; Connect sets it even when nothing
        /// answers.
        /// </summary>
        public string IP;

        private HsTerminal terminal;

        /// <summary>
        /// 连接设备
        /// </summary>
        public bool Connect(string ip)
        {
            IP = ip;
            terminal = HsSdk.Connect(ip);
            return terminal != null;
        }

        /// <summary>
        /// 设备仍在该地址上
        /// </summary>
        public bool IsConnect()
        {
            // Compares the terminal's current address with IP. This turns false once SetIpByMac
            // has moved the terminal, until Connect is called with the new address.
            return terminal != null && terminal.Ip == IP;
        }

        public int GetFaceIDTotal()
        {
            return terminal.FaceTotal;
        }

        public void StartStream()
        {
            terminal.StartStream();
        }

        /// <summary>
        /// 保存人员 {id,name,card_no,photo}
        /// </summary>
        public JObject PersonSave(JObject person)
        {
            // photo is a local file path; the whole file is read and sent as bytes.
            string photo = person["photo"].ToString();
            if (!File.Exists(photo))
                return Fun.Return("照片不存在", 0);
            string error = terminal.PersonSave(person["id"].ToString(), person["name"].ToString(), person["card_no"].ToString(), File.ReadAllBytes(photo));
            // The terminal gives null on success, or its reason text, which becomes msg with code
            // 0.
            return error == null ? Fun.Return("录入成功", 1) : Fun.Return(error, 0);
        }

        public bool PersonDelete(string id)
        {
            return terminal.PersonDelete(id);
        }

        public bool PersonCleanAll()
        {
            return terminal.PersonCleanAll();
        }

        public JObject GetMatchScore() { return Get("MatchScore"); }
        public JObject GetClusterTimesInterval() { return Get("ClusterTimesInterval"); }
        public JObject GetWiegandType() { return Get("WiegandType"); }
        public JObject GetSysTime() { return Get("SysTime"); }
        public JObject GetLedMode() { return Get("LedMode"); }
        public JObject GetLedLevel() { return Get("LedLevel"); }
        public JObject GetScreenOsdTitle() { return Get("ScreenOsdTitle"); }
        public JObject GetNetConfig() { return Get("NetConfig"); }
        public JObject GetIspWdr() { return Get("IspWdr"); }
        public JObject GetAliveDetectEnable() { return Get("AliveDetectEnable"); }
        public JObject GetSafetyHatStatus() { return Get("SafetyHatStatus"); }
        public JObject GetFaceShow() { return Get("FaceShow"); }
        public JObject GetRecoDist() { return Get("RecoDist"); }
        public JObject GetValidAngleEnable() { return Get("ValidAngleEnable"); }

        public bool SetMatchScore(int value) { return Set("MatchScore", value); }
        public bool SetClusterTimesInterval(int value) { return Set("ClusterTimesInterval", value); }
        public bool SetWiegandType(int value) { return Set("WiegandType", value); }
        /// <summary>
        /// The clock is sent as local time text in yyyy-MM-dd HH:mm:ss form, with no zone.
        /// </summary>
        public bool SetSysTimeEx(DateTime value) { return Set("SysTime", value.ToString("yyyy-MM-dd HH:mm:ss")); }
        public bool SetLedMode(int value) { return Set("LedMode", value); }
        public bool SetLedLevel(int value) { return Set("LedLevel", value); }
        public bool SetScreenOsdTitle(string value) { return Set("ScreenOsdTitle", value); }
        public bool SetIspWdr(int value) { return Set("IspWdr", value); }
        public bool SetAliveDetectEnable(int value) { return Set("AliveDetectEnable", value); }
        public bool SetSafetyHatStatus(int value) { return Set("SafetyHatStatus", value); }
        public bool SetFaceShow(int value) { return Set("FaceShow", value); }
        public bool SetValidAngleEnable(int value) { return Set("ValidAngleEnable", value); }

        public bool SetRecoDist(double min, double max)
        {
            // Sent as compact JSON, so min 0.5 and max 2 go out as {"min":0.5,"max":2.0}.
            return Set("RecoDist", new JObject { { "min", min }, { "max", max } }.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// 按MAC设置设备网络
        /// </summary>
        public bool SetIpByMac(string mac, string ip, string netmask, string gateway)
        {
            // A static SDK call addressed by MAC, so it works without Connect; afterwards
            // IsConnect is false until this wrapper reconnects at the new ip.
            return HsSdk.SetIpByMac(mac, ip, netmask, gateway);
        }

        private JObject Get(string name)
        {
            // Both a disconnected wrapper and a null from the device give code 0 with a message
            // naming the parameter; a MatchScore of 80 gives {code:1, msg:"80"}.
            string value = IsConnect() ? terminal.GetParam(name) : null;
            return value != null ? Fun.Return(value, 1) : Fun.Return("读取" + name + "失败", 0);
        }

        private bool Set(string name, object value)
        {
            // Values go to the device as text through Convert.ToString, so the int 80 becomes
            // "80". When not connected it returns false without calling the device.
            return IsConnect() && terminal.SetParam(name, Convert.ToString(value));
        }
    }
}
