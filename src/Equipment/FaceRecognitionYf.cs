/*
 * Finds face-recognition terminals on the local network and drives their HTTP API on port 8090.
 * Search pings each LAN address, and for each one that answers, Ping reads the device key and then
 * points the terminal's config, heartbeat and recognition-result push back at this machine on port
 * 3267. Every terminal found becomes a JSON entry holding its key, IP and discovery time. The
 * other methods reset a terminal, delete a person, or write a person plus face photo, switching
 * from create to update when the terminal reports the ID already exists.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Net.NetworkInformation;
using cysarex.Service;

namespace Equipment
{
    class FaceRecognitionYf
    {
        /// <summary>
        /// Addresses are probed one after another, so the total time grows with each host's 120 ms
        /// ping timeout plus any HTTP setup calls. The stopwatch only feeds debug output.
        /// </summary>
        public static JArray Search()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start(); //  开始监视代码运行时间
            JArray list = new JArray();
            // A host is listed only when Ping returns a non-null key, so unreachable hosts and
            // non-terminals are left out.
            foreach(string ip in Fun.GetLANIP(false))
            {
                string device_key = FaceRecognitionYf.Ping(ip);
                if(device_key!=null)list.Add(new JObject() { { "device_key", device_key }, { "ip", ip }, { "heart_beat_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") } });
            }
            stopwatch.Stop(); //  停止监视
            TimeSpan timespan = stopwatch.Elapsed; //  获取当前实例测量得出的总时间
            Debug.WriteLine("打开窗口代码执行时间：{0}(毫秒)", timespan.TotalMilliseconds);  //  总毫秒数
            return list;
        }
        /// <summary>
        /// Returns the upper-cased key, or null when the echo fails, the key request gets no
        /// response, the response lacks "data", or "success" is false. Failures of the three setup
        /// calls do not change the result.
        /// </summary>
        public static string Ping(string ip)
        {
            using Ping pingSender = new Ping();
            PingReply reply = pingSender.Send(ip, 120);
            if (reply.Status == IPStatus.Success)
            {
                JObject info = FaceRecognitionYf.GetDeviceKey(ip);//密钥获取
                if(info==null)return null;
                if (!info.ContainsKey("data")) return null;
                // The value is compared as text, and a JSON boolean false renders as "False".
                if (info["success"].ToString() == "False") return null;
                string device_key = info["data"].ToString();
                FaceRecognitionYf.SetConfig(ip);//设置配置接口
                FaceRecognitionYf.SetDeviceHeartBeat(ip);//设备心跳配置接口
                FaceRecognitionYf.SetIdentifyCallBack(ip);//设置推送配置接口
                // A key reported as "ab12" is listed as "AB12".
                return device_key.ToUpper();
            }
            else return null;
        }
        public static JObject GetDeviceKey(string ip)//密钥获取
        {
            string url = "http://" + ip + ":8090/getDeviceKey";
            return Fun.Request("POST", url, "", "");
        }
        public static void SetConfig(string ip)//设置配置接口
        {
            string url = "http://" + ip + ":8090/setConfig";
            string projectName = Fun.JsonO(DB.GetConfig("BasicSettings", false))["projectName"].ToString();
            // JsonConvert.ToString quotes and escapes the project name inside the hand-built JSON.
            // The whole JSON is then URL-encoded as one form field.
            JObject info = Fun.Request("POST", url, "pass=12345678&config=" + Fun.UrlEncode("{\"companyName\":" + JsonConvert.ToString(projectName) + ",\"recStrangerType\":2,\"ttsModStrangerType\":100,\"ttsModStrangerContent\":\"请登记\"}"), "");
            // Failures, and terminals that do not answer, are only logged, so the remaining setup
            // calls and discovery still go on.
            if (info == null || info["success"].ToString() == "False")
            {
                Fun.SystemLog("搜索人脸识别设备", "设置设备参数失败", "ip:" + ip + ",msg:" + info);
                return;
            }
        }
        public static void SetDeviceHeartBeat(string ip)//设备心跳配置接口
        {
            string url = "http://" + ip + ":8090/setDeviceHeartBeat";
            // The terminal is told to send heartbeats to /yf/heart_beat on this machine's local
            // IP.
            JObject info = Fun.Request("POST", url, "pass=12345678&url=http://" + Fun.GetLocalIP() + ":3267/yf/heart_beat", "");
            if (info == null || info["success"].ToString() == "False")
            {
                Fun.SystemLog("搜索人脸识别设备", "设备心跳配置接口失败", "ip:" + ip + ",msg:" + info);
                return;
            }
        }
        public static void SetIdentifyCallBack(string ip)//设置推送配置接口
        {
            string url = "http://" + ip + ":8090/setIdentifyCallBack";
            // Recognition results are pushed to /yf/push on the same local port.
            JObject info = Fun.Request("POST", url, "pass=12345678&callbackUrl=http://" + Fun.GetLocalIP() + ":3267/yf/push", "");
            if (info == null || info["success"].ToString() == "False")
            {
                Fun.SystemLog("搜索人脸识别设备", "设置人脸设备识别结果推送失败", "ip:" + ip + ",msg:" + info);
                return;
            }
        }
                
        public static JObject Reset(string ip)//清空所有人脸数据
        {
            string url = "http://" + ip + ":8090/device/reset";
            // The response comes back unchanged, including null when the terminal gives no answer.
            return Fun.Request("POST", url, "pass=12345678&delete=false", "");
        }

        public static void PersonDelete(string ip,string id)//删除人脸
        {
            string url = "http://" + ip + ":8090/person/delete";
            // The response is discarded, so the caller cannot tell whether the delete succeeded.
            Fun.Request("POST", url, "pass=12345678&id="+id, "");
        }

        /// <summary>
        /// Runs two stages, the person record and then the face photo. Each stage tries create
        /// first and retries with update. The result comes from Fun.Return with 1 on success or 0
        /// plus a message on the first failure.
        /// </summary>
        public static JObject PersonSave(string ip,JObject info)//更新和录入人脸
        {
            string url = "http://" + ip + ":8090/person/create";
            string post_data = "pass=12345678&person=" + JsonConvert.SerializeObject(info);
            JObject result = Fun.Request("POST", url, post_data,"");
            if (result == null) return Fun.Return("该设备异常，无法写入数据",0);
            if (result["success"].ToString() == "False")
            {
                // Only this exact duplicate-ID message triggers the update retry. Any other
                // message ends the save.
                if (result["msg"].ToString() != "人员ID已存在，请调用删除或者更新接口") return Fun.Return("录入人员失败:" + result["msg"],0);
                url = "http://" + ip + ":8090/person/update";
                result = Fun.Request("POST", url, post_data, "");
                if (result == null) return Fun.Return("该设备异常，无法写入数据",0);
                if (result["success"].ToString() == "False") return Fun.Return("录入人员失败:" + result["msg"],0);
            }

            url = "http://" + ip + ":8090/face/create";
            // The person ID doubles as the face ID, so a repeated save of a person updates the
            // same photo slot.
            string post_data2 = "pass=12345678&personId=" + info["id"] + "&faceId=" + info["id"] + "&imgBase64=" + info["photo"];
            JObject result2 = Fun.Request("POST", url, post_data2,"");
            if (result2 == null) return Fun.Return("该设备异常，无法写入数据",0);
            if (result2["success"].ToString() == "False")
            {
                // As above, only the exact duplicate-photo message falls back to face/update.
                if (result2["msg"].ToString() != "照片ID已存在，请调用删除或者更新接口") return Fun.Return("录入人员照片失败:" + result2["msg"],0);
                url = "http://" + ip + ":8090/face/update";
                result2 = Fun.Request("POST", url, post_data2, "");
                if (result2 == null) return Fun.Return("该设备异常，无法写入数据",0);
                if (result2["success"].ToString() == "False") return Fun.Return("录入人员照片失败:" + result2["msg"],0);
            }
            return Fun.Return("录入成功",1);
        }


    }
}
