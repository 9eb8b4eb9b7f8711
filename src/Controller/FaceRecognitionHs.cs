/*
 * Manages face-recognition terminals in two places: the stored rows in one table, and the device
 * objects in cysarex.Program.FaceRecognitionHs, which GetEquipment searches by IP for nearly every
 * request. Listing adds live online status and face count to each stored row. People are pushed to
 * chosen terminals in parallel tasks on a background thread. Settings are read and written one by
 * one. A network change re-addresses a terminal by MAC, reconnects it, stores it and refreshes the
 * list. Requests that start threads reply at once, and their results reach the page through
 * ExecuteJavascript and the system log.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cysarex.Service;
using Equipment;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Controller
{
    class FaceRecognitionHs
    {
        /// <summary>
        /// 表名
        /// </summary>
        private readonly string tableName = "equipment_face_recognition_hs";

        /// <summary>
        /// 获取所有
        /// </summary>
        /// <param name="data">json参数</param>
        public string Get(string data)
        {
            // Rows are read newest first, and each is then given two extra fields taken from the
            // live device.
            JArray list = JArray.Parse(DB.Select(tableName, "*", " ORDER BY id DESC "));
            foreach (JObject i in list)
            {
                // The connection is checked inside GetEquipment and again on the next line, so a
                // terminal that drops between the two checks reads as offline.
                Equipment.FaceRecognitionHs obj = GetEquipment(i["ip"].ToString());
                if (obj != null && obj.IsConnect())
                {
                    i.Add("is_online", 1);
                    // total_staff is whatever GetFaceIDTotal reports; offline or unknown terminals
                    // show 0.
                    i.Add("total_staff", obj.GetFaceIDTotal());
                }
                else
                {
                    i.Add("is_online", 0);
                    i.Add("total_staff", 0);
                }
            }
            return Fun.re_json(JsonConvert.SerializeObject(list));
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="data">json参数</param>
        public string Save(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            var arr = Fun.Json(data);
            // Terminals are matched by MAC address, so a changed IP updates the existing row
            // instead of adding a second one.
            string where = DB.Where(new Hashtable() { { "equal", "mac" } }, arr);
            string id = DB.Select(tableName, "id", where, 1, 1, false, null);
            bool b;
            // An id lookup result of "{}" or "[]" leads to an insert; any other result edits the
            // row matched on mac.
            if (id == "{}" || id == "[]")
            {
                b = DB.Insert(tableName, arr);
            }
            else
            {
                b = DB.Edit(tableName, "mac", arr, null, where);
            }
            return Fun.re_str(b ? "设备保存成功" : "设备保存失败", b ? 1 : 0);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="data">json参数</param>
        public string Delete(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            // The request must carry an id key, read from the parsed Hashtable.
            bool b = DB.Delete(tableName, Fun.Json(data)["id"].ToString());
            return Fun.re_str(b ? "删除成功" : "删除失败", b ? 1 : 0);
        }

        /// <summary>
        /// 实时视频
        /// </summary>
        /// <param name="data">json参数</param>
        public string RealVideo(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            // The stream starts only on a connected terminal found by the request's ip.
            Equipment.FaceRecognitionHs equipment = GetEquipment(JObject.Parse(data)["ip"].ToString());
            if (equipment != null)
            {
                equipment.StartStream();
                return Fun.re_str("启动实时视频成功");
            }
            return Fun.re_str("启动实时视频失败，请检查设备是否在线", 0);
        }

        /// <summary>
        /// 人员下发
        /// </summary>
        /// <param name="data">json参数</param>
        public string SendPerson(string data)
        {
            // The reply goes back before any person is sent, and the outcome arrives later through
            // PersonnelAddedToEquipment.
            Thread thread = new Thread(o =>
            {
                SendPersonThread(o.ToString());
            });
            thread.Start(data);
            return Fun.re_str("正在添加。。。");
        }

        /// <summary>
        ///  人员下发 - 线程
        /// </summary>
        /// <param name="data">json参数</param>
        private void SendPersonThread(string data)
        {
            JObject jsonObj = JObject.Parse(data);
            // Only people with a photo are selected, since each save sends a photo path to the
            // terminal.
            string where = " WHERE (photo != NULL OR photo != \"\") ";
            //绑定人员
            if (jsonObj["personnel_id"].ToString() != "all")
            {
                // Unless personnel_id is "all", it holds a JSON array of person ids.
                JArray personnel_id = JArray.Parse(jsonObj["personnel_id"].ToString());
                string ids = null;
                foreach (object i in personnel_id)
                {
                    // Each id passes through Convert.ToInt64, so the IN list holds only integers
                    // and a non-numeric id throws. For example, ["3","7"] builds "3,7," and
                    // TrimEnd turns it into IN(3,7).
                    ids += Convert.ToInt64(i) + ",";
                }

                where += " AND id IN(" + (ids ?? "").TrimEnd(',') + ") ";
            }

            string personnel = DB.Select("personnel_details", "id,card_no,name,photo,status,is_deleted", where);
            JArray personnelArr = JArray.Parse(personnel);
            // ip holds a JSON array of terminal addresses, and one task runs for each connected
            // terminal found.
            JArray ips = JArray.Parse(jsonObj["ip"].ToString());
            JObject errArr = new JObject();
            // 创建一个task数组
            Task[] tasks = new Task[ips.Count];
            // 初始化task
            int index = 0;
            // Terminals that are offline or unknown are skipped with an error entry, and their
            // slot in tasks stays null.
            foreach (string ip in ips)
            {
                Equipment.FaceRecognitionHs equipment = GetEquipment(ip);
                if (equipment == null)
                {
                    Fun.AddArrayToObject(ref errArr, ip, "人员添加失败，请检查设备是否在线");
                    continue;
                }
                // index grows only when a task is started, so started tasks fill the front of the
                // array and the unused slots are at the end.
                int j = index;
                // 初始化task
                tasks[j] = Task.Run(() =>
                {
                    // 运行需并发的程序
                    foreach (JObject value in personnelArr)
                    {
                        // The photo column holds a file name, resolved under the program's Photo
                        // folder.
                        string photo_url = cysarex.Program.PATH + "Photo\\" + value["photo"];
                        string id = value["id"].ToString();
                        //删除
                        if (Convert.ToInt32(value["is_deleted"]) == 1 || Convert.ToInt32(value["status"]) == 0)
                        {
                            // People who are deleted or have status 0 are removed from the
                            // terminal instead of saved. The delete result is not checked, so
                            // these never appear in the error list.
                            equipment.PersonDelete(id);
                            continue;
                        }
                        //保存&修改
                        JObject result = equipment.PersonSave(new JObject()
                        {
                            {"id", id},
                            {"name", value["name"]},
                            {"card_no", value["card_no"]},
                            {"photo", photo_url}
                        });
                        // Any result code other than "1" is recorded under the terminal's IP, with
                        // the person's id, name and the terminal's msg.
                        if (result["code"].ToString() != "1")
                        {
                            Fun.AddArrayToObject(ref errArr, ip, "id:" + value["id"] + "，姓名:" + value["name"] + "，失败原因:" + result["msg"]);
                        }
                    }
                });
                index++;
            }
            // 等待线程结束
            Task.WaitAll(tasks.Where(t => t != null).ToArray());
            string err_str = JsonConvert.SerializeObject(errArr);
            // errArr is keyed by IP, so an empty object means no terminal was skipped and every
            // reachable terminal accepted every person.
            if (errArr.Count == 0)
            {
                Fun.SystemLog("设备管理-人脸识别", "人员全部添加成功");
                cysarex.Program.ExecuteJavascript("PersonnelAddedToEquipment", Fun.re_str("人员全部添加成功"));
            }
            else
            {
                Fun.SystemLog("设备管理-人脸识别", "添加至设备失败人员", err_str);
                // On failure the page gets the per-IP error lists as JSON rather than a plain
                // message.
                cysarex.Program.ExecuteJavascript("PersonnelAddedToEquipment", Fun.re_json(err_str));
            }
        }

        /// <summary>
        /// 清空设备人员数据
        /// </summary>
        /// <param name="data">json参数</param>
        public string PersonCleanAll(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            // Clearing needs a connected terminal and PersonCleanAll returning true; either
            // failure gives the same offline message.
            Equipment.FaceRecognitionHs equipment = GetEquipment(JObject.Parse(data)["ip"].ToString());
            if (equipment != null && equipment.PersonCleanAll())
            {
                return Fun.re_str("清空设备人员数据成功");
            }
            return Fun.re_str("清空设备人员数据失败，请检查设备是否在线", 0);
        }

        /// <summary>
        /// 获取设备配置信息
        /// </summary>
        public string GetConfig(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            Equipment.FaceRecognitionHs equipment = GetEquipment(JObject.Parse(data)["ip"].ToString());
            if (equipment == null)
                return Fun.re_str("获取人脸配置信息失败，请检查设备是否在线", 0);
            // Each getter's reply passes through GetReturn, so a failed read appears as the string
            // "false" in its field and does not stop the other reads.
            JObject jsonObj = new JObject()
            {
                {"MatchScore", GetReturn(equipment.GetMatchScore())},
                {"ClusterTimesInterval", GetReturn(equipment.GetClusterTimesInterval())},
                {"WiegandType", GetReturn(equipment.GetWiegandType())},
                {"SysTime", GetReturn(equipment.GetSysTime())},
                {"LedMode", GetReturn(equipment.GetLedMode())},
                {"LedLevel", GetReturn(equipment.GetLedLevel())},
                {"ScreenOsdTitle", GetReturn(equipment.GetScreenOsdTitle())},
                {"NetConfig", GetReturn(equipment.GetNetConfig())},
                {"IspWdr", GetReturn(equipment.GetIspWdr())},
                {"AliveDetectEnable", GetReturn(equipment.GetAliveDetectEnable())},
                {"SafetyHatStatus", GetReturn(equipment.GetSafetyHatStatus())},
                {"FaceShow", GetReturn(equipment.GetFaceShow())},
                {"RecoDist", GetReturn(equipment.GetRecoDist())},
                {"ValidAngleEnable", GetReturn(equipment.GetValidAngleEnable())},

            };
            return Fun.re_json(JsonConvert.SerializeObject(jsonObj));
        }

        /// <summary>
        /// 设置设备配置信息
        /// </summary>
        public string SetConfig(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            JObject jsonData = JObject.Parse(data);
            Equipment.FaceRecognitionHs equipment = GetEquipment(jsonData["ip"].ToString());
            if (equipment == null)
                return Fun.re_str("设置人脸配置信息失败，请检查设备是否在线", 0);
            JArray jarr = new JArray();
            // Every setter is tried even after an earlier one fails, and each failure adds its own
            // message.
            if (!equipment.SetMatchScore(Convert.ToInt32(jsonData["MatchScore"])))
                jarr.Add("设置人脸比对确性分数失败");
            if (!equipment.SetClusterTimesInterval(Convert.ToInt32(jsonData["ClusterTimesInterval"])))
                jarr.Add("设置计算人员通过次数的间隔时间失败");
            if (!equipment.SetWiegandType(Convert.ToInt32(jsonData["WiegandType"])))
                jarr.Add("设置闸机韦根类型失败");
            // SysTime must be a date string that Convert.ToDateTime can parse.
            if (!equipment.SetSysTimeEx(Convert.ToDateTime(jsonData["SysTime"])))
                jarr.Add("设置相机时间失败");
            if (!equipment.SetLedMode(Convert.ToInt32(jsonData["LedMode"])))
                jarr.Add("设置led灯模式失败");
            if (!equipment.SetLedLevel(Convert.ToInt32(jsonData["LedLevel"])))
                jarr.Add("设置led灯亮度失败");
            if (!equipment.SetScreenOsdTitle(jsonData["ScreenOsdTitle"].ToString()))
                jarr.Add("设置显示屏标题失败");
            if (!equipment.SetIspWdr(Convert.ToInt32(jsonData["IspWdr"])))
                jarr.Add("设置宽动态模式失败");
            if (!equipment.SetAliveDetectEnable(Convert.ToInt32(jsonData["AliveDetectEnable"])))
                jarr.Add("设置活体检测开关状态失败");
            if (!equipment.SetSafetyHatStatus(Convert.ToInt32(jsonData["SafetyHatStatus"])))
                jarr.Add("设置是否开启戴帽通行失败");
            if (!equipment.SetFaceShow(Convert.ToInt32(jsonData["FaceShow"])))
                jarr.Add("人脸跟踪框开关设置失败");
            // RecoDist must be an object with min and max, both read as doubles.
            if (!equipment.SetRecoDist(Convert.ToDouble(jsonData["RecoDist"]["min"]), Convert.ToDouble(jsonData["RecoDist"]["max"])))
                jarr.Add("设置人脸识别距离失败");
            if (!equipment.SetValidAngleEnable(Convert.ToInt32(jsonData["ValidAngleEnable"])))
                jarr.Add("设置最大角度人脸过滤开关失败");
            if (jarr.Count == 0)
            {
                return Fun.re_str("设置人脸配置信息成功");
            }
            // Code 2 marks that one or more settings failed and carries the list of failed ones.
            return Fun.re_json(JsonConvert.SerializeObject(jarr), 2);
        }
        /// <summary>
        /// 设置设备配置信息
        /// </summary>
        public string SetNet(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            JObject jsonData = JObject.Parse(data);
            // A fresh, unconnected object makes the call, with the terminal named by its MAC and
            // given the new ip, netmask and gateway.
            Equipment.FaceRecognitionHs equipment = new Equipment.FaceRecognitionHs();
            equipment.SetIpByMac(jsonData["mac"].ToString(), jsonData["ip"].ToString(), jsonData["netmask"].ToString(), jsonData["gateway"].ToString());
            new Thread(new ThreadStart(() =>
            {
                // The connect attempt waits one second after the address change is sent.
                Thread.Sleep(1000);
                Equipment.FaceRecognitionHs obj = new Equipment.FaceRecognitionHs();
                if (obj.Connect(jsonData["ip"].ToString()))
                {
                    // Only a successful connect adds the terminal to the shared list and stores
                    // its mac and ip through Save. Save updates the row with that MAC or inserts a
                    // new one. List entries under the old IP are left as they are.
                    cysarex.Program.FaceRecognitionHs.Add(obj);
                    this.Save(JsonConvert.SerializeObject(new JObject()
                    {
                        {"mac",jsonData["mac"].ToString()},
                        {"ip", jsonData["ip"].ToString()}
                    }));
                }
                // The page list is refreshed whether or not the connect worked.
                cysarex.Program.ExecuteJavascript("DiscoveryNewEquipment", this.Get(null));
            })).Start();
            // The reply depends on neither the address change nor the reconnect.
            return Fun.re_str("设置网络参数配置成功");
        }

        /// <summary>
        /// 转码
        /// </summary>
        /// <param name="r">需要转码的json字符串</param>
        private string GetReturn(JObject r)
        {
            // A device reply with code "1" yields its msg as the value; any other code gives the
            // string "false".
            if (r["code"].ToString() == "1")
            {
                return r["msg"].ToString();
            }
            return "false";
        }

        /// <summary>
        /// 根据IP查找设备
        /// </summary>
        /// <param name="ip">ip</param>
        public Equipment.FaceRecognitionHs GetEquipment(string ip)
        {
            // The shared list is searched in order, and the first entry with a matching IP decides
            // the result.
            if (cysarex.Program.FaceRecognitionHs != null && cysarex.Program.FaceRecognitionHs.Count > 0)
            {
                for (int i = 0; i < cysarex.Program.FaceRecognitionHs.Count; i++)
                {
                    if (ip != cysarex.Program.FaceRecognitionHs[i].IP)
                        continue;
                    if (cysarex.Program.FaceRecognitionHs[i].IsConnect())
                    {
                        return cysarex.Program.FaceRecognitionHs[i];
                    }
                    // A matching but disconnected entry returns null at once, without looking at
                    // later entries with the same IP.
                    return null;
                }
            }
            return null;
        }
    }
}
