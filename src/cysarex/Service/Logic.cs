/*
 * Handles attendance for face devices and card readers, and keeps the local database in step with
 * a remote server at Program.Url. Face pushes from two device kinds are first filtered by a
 * minimum interval. This check uses one timestamp shared by both kinds in
 * Program.FaceRecognitionPushDate. Each push is then tagged with its device's direction and passed
 * to ClockIn. ClockIn resolves the person, stores a row through AttendanceRecord, can drive an LED
 * board and starts an upload, then sends the result and the CensusDate head counts to the page
 * through Program.ExecuteJavascript. Upload and download methods track state in is_upload columns,
 * and each timer-shaped overload has a parameterless wrapper for direct or threaded calls.
 */
using Controller;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;

namespace cysarex.Service
{
    /// <summary>
    /// 业务实现
    /// </summary>
    class Logic
    {
        /// <summary>
        /// 执行方法
        /// </summary>
        /// <param name="className">类名</param>
        /// <param name="MethodName">方法名</param>
        /// <param name="pstr">参数</param>
        /// <returns></returns>
        public string Execute(string className, string MethodName, string pstr)
        {
            // The assembly is loaded by its name, and the type is looked up under the Controller
            // namespace. Only classes in that namespace can be reached this way.
            var modelAssembly = Assembly.Load("cysarex");

            // For an unknown class name GetType returns null, so the GetMethod call below would
            // throw a NullReferenceException.
            Type type = modelAssembly.GetType(@"Controller." + className);//命名空间.类型名

            // Only a public instance method taking exactly one string matches; if no such overload
            // exists, method is null.
            MethodInfo method = type.GetMethod(MethodName, new[]
            {
                typeof(string)
            });

            // A fresh instance is built on every call, so the target class needs a public
            // parameterless constructor and keeps no state between calls.
            var act = Activator.CreateInstance(type);

            //执行类中的方法
            var Params = new object[] { pstr };

            // Any exception thrown by the target arrives wrapped in a TargetInvocationException.
            // The cast requires the method to return a string.
            return (string)method.Invoke(act, Params);
        }
        /// <summary> 
        /// 验证
        /// </summary>
        /// <returns></returns>
        public static JObject Verification()
        {
            // basicParameter is a JSON config holding registerCode, Code (the machine code) and
            // projectNo; the upload and download methods read the same record.
            JObject basicData = Fun.JsonO(DB.GetConfig("basicParameter", false));
            string registerCode = basicData["registerCode"].ToString();//注册码
            // The machine code is computed again on every call, and the stored Code is refreshed
            // whenever it differs. Later reads by the upload and download methods therefore see
            // the value for this machine.
            string code = Fun.GeneratingMachineCode();
            if (code != basicData["Code"].ToString())
            {
                basicData["Code"] = code;
                DB.EditConfig("basicParameter",JsonConvert.SerializeObject(basicData));
            }
            // An empty registration code fails at once with status 0, before the project code is
            // checked.
            if (registerCode == "")
            {
                return Fun.Return("您未注册该软件，请注册后使用", 0);
            }
            else
            {
                string projectNo = basicData["projectNo"].ToString();//项目编码
                if (projectNo == "")
                {
                    return Fun.Return("项目编码为空", 0);
                }
                else
                {
                    // The expected code is Fun.MD5Encrypt32 applied to a fixed prefix followed by
                    // the project code and this machine's code. A code issued for another machine
                    // or project does not match.
                    if (registerCode != Fun.MD5Encrypt32("<REGISTER_SALT>" + projectNo + code))
                    {
                        Fun.SystemLog("启动程序", "非法注册码");
                        return Fun.Return("注册码不正确", 0);
                    }
                }
            }
            // Status 1 is reached only when the code is present, the project code is non-empty and
            // the hash matches.
            return Fun.Return("验证成功", 1);
        }

        #region 人脸通道（Topsee）
        /// <summary>
        /// 人脸数据推送
        /// </summary>
        /// <param name="data"></param>
        public static void FaceRecognitionPush(string data)
        {
            // The push body carries its JSON after an "accessRecord=" prefix; every occurrence of
            // that text is removed before parsing.
            JObject info = Fun.JsonO(data.Replace("accessRecord=", ""));
            // The interval setting is read in seconds, on every push, from the BasicSettings
            // config.
            int FaceRecognitionIntervalTime = Convert.ToInt32(Fun.JsonO(DB.GetConfig("BasicSettings", false))["FaceRecognitionIntervalTime"]);
            // A push is accepted only if its datetime is at least the interval past the last
            // accepted one. For example, with the last accepted at 1000 and an interval of 3, a
            // push at 1002 is dropped and one at 1003 becomes the new baseline. Dropped pushes
            // never move the baseline, and the field is shared with FaceRecognitionYfPush.
            if (Convert.ToInt32(info["datetime"]) >= Program.FaceRecognitionPushDate + FaceRecognitionIntervalTime)
            {
                Console.WriteLine("-------频率正常，继续执行------");
                Program.FaceRecognitionPushDate = Convert.ToInt32(info["datetime"]);
            }
            else
            {
                Console.WriteLine("-------频率过快，不执行以下代码------");
                return;
            }
            // The MAC is uppercased to match the form FaceRecognitionHeartBeat stores, and single
            // quotes are doubled because it is inserted into the WHERE text.
            string sql = " WHERE mac = '" + info["mac"].ToString().ToUpper().Replace("'", "''") + "'";
            string sign_type = DB.Select("equipment_face_recognition", "type", sql);
            // DB.Select returns "{}" or "[]" when no row matches. An unknown device is still
            // passed to ClockIn with no "type" key, which makes Convert.ToInt32 read it as 0, the
            // invalid direction.
            if (sign_type == "{}" || sign_type == "[]")
            {
                Fun.SystemLog("人脸抓拍", "该人脸设备未添加", "ip:" + info["ip"]);
                info.Add("msg", "未知设备");
            }
            else
            {
                // The first matching device row supplies the direction type.
                JObject sign = (JObject)Fun.Json(sign_type)[0];
                info.Add("type", sign["type"]);
            }
            // ClockIn reads both faceId and card_no, so an empty card_no is added here and the
            // face id from the push drives the lookup.
            info.Add("card_no", "");
            ClockIn(info);
        }
        #endregion

        #region 人脸通道（圆方）
        /// <summary>
        /// 人脸数据推送
        /// </summary>
        /// <param name="data"></param>
        public static void FaceRecognitionYfPush(string data)
        {
            // The body is parsed as URL-style parameters, not JSON.
            JObject param = Fun.ParamsToJson(data);
            // The device reports milliseconds, which integer division turns into whole seconds for
            // the shared interval check; 12345678 ms becomes 12345.
            int time = Convert.ToInt32(Convert.ToInt64(param["time"]) / 1000);
            int FaceRecognitionIntervalTime = Convert.ToInt32(Fun.JsonO(DB.GetConfig("BasicSettings", false))["FaceRecognitionIntervalTime"]);
            if (time >= Program.FaceRecognitionPushDate + FaceRecognitionIntervalTime)
            {
                Console.WriteLine("-------频率正常，继续执行------");
                Program.FaceRecognitionPushDate = time;
            }
            else
            {
                Console.WriteLine("-------频率过快，不执行以下代码------");
                return;
            }
            // Only records of type "face_0" carry a personId. Any other type gets an empty faceId
            // and act 0, so ClockIn skips the person lookup and only updates the display.
            var personRecord = param["type"].ToString() == "face_0";
            JObject info = new JObject {
                { "act",personRecord?1:0 },
                { "datetime",time },
                { "faceId",personRecord?param["personId"].ToString():"" },
                { "image",Fun.GetFtpBase64String(param["path"].ToString())},
                { "card_no","" }
            };
            // Devices of this kind are matched by their uppercased device key in their own table,
            // not by MAC.
            string sql = " WHERE device_key = '" + param["deviceKey"].ToString().ToUpper().Replace("'", "''") + "'";
            string sign_type = DB.Select("equipment_face_recognition_yf", "type", sql);
            // As with the other device kind, an unknown key still reaches ClockIn without a "type"
            // and is recorded as direction 0.
            if (sign_type == "{}" || sign_type == "[]")
            {
                Fun.SystemLog("人脸抓拍", "该人脸设备未添加", "ip:" + param["ip"]);
                info.Add("msg", "未知设备");
            }
            else
            {
                JObject sign = (JObject)Fun.Json(sign_type)[0];
                info.Add("type", sign["type"]);
            }
            ClockIn(info);
        }
        #endregion

        /// <summary>
        /// 考勤（人脸，IC卡）
        /// </summary>
        /// <param name="info"></param>
        public static void ClockIn(JObject info)
        {
            // Both keys must be present in info, since calling ToString on a missing key would
            // throw; the push methods add them before calling.
            string faceId = info["faceId"].ToString();
            string card_no = info["card_no"].ToString();
            // pushType is 0 when the face id is set and 1 when only a card number is available.
            info.Add("pushType", faceId != "" ? 0 : 1);
            if (!info.ContainsKey("act")) {
                info.Add("act", 0);
            }
            // With neither identifier, the method skips the database work and only adds the census
            // and time for the page.
            if (faceId != "" || card_no != "")
            {
                string sql = " WHERE is_deleted=0 AND ";
                // A face id takes priority over a card number, and only people with is_deleted=0
                // are matched.
                sql += faceId != "" ? "id='" + faceId.Replace("'", "''") + "'" : "card_no = '" + card_no.Replace("'", "''") + "'";
                string query = DB.Select("personnel_details", "id,name,card_no,department,position,photo,status", sql);
                // When nobody matches, no attendance row is written and act keeps the caller's
                // value.
                if (query != "{}" && query != "[]")
                {
                    JArray department = Fun.JsonA(DB.Select("department", "id,name", null));//部门
                    JObject data = (JObject)Fun.Json(query)[0];
                    // Departments and positions share the department table, so the same id-to-name
                    // lookup resolves both.
                    string department_txt = Department(data["department"].ToString(), department);
                    string position_txt = Department(data["position"].ToString(), department);
                    int status = Convert.ToInt32(data["status"]);
                    if (!info.ContainsKey("name")) {
                        info.Add("name", data["name"]);
                    }
                    info.Add("department", department_txt);
                    info.Add("position", position_txt);
                    info.Add("status", status);
                    // A photo supplied by the caller is kept; otherwise the stored file under
                    // Photo is loaded as Base64.
                    if (!info.ContainsKey("photo"))
                    {
                        info.Add("photo", Fun.ImgToBase64String(Program.PATH + "Photo\\" + data["photo"].ToString()));
                    }
                    // The card number is replaced with the stored one, so face matches also report
                    // the person's card.
                    info["card_no"] = data["card_no"];
                    // Only a person with status 1 takes the device's direction; anyone else is
                    // recorded as 0.
                    int sign_type = status == 1 ? Convert.ToInt32(info["type"]) : 0;//进出类型
                    string real_time_face = null;//现场抓拍图
                    if (info.ContainsKey("image"))
                    {
                        // Captures go into a folder named by the current day as yyyyMMdd.
                        // OverdueClearanceRealTimeFace relies on that 8-digit suffix when deleting
                        // old folders.
                        string savePath = "RealTimeFace\\" + DateTime.Now.ToString("yyyyMMdd") + "\\";
                        real_time_face = savePath + Fun.Base64StringToImg(info["image"].ToString(), savePath);
                    }
                    // The final type can differ from the device direction, because
                    // AttendanceRecord turns a repeated direction into 3 or 4.
                    info["type"] = AttendanceRecord(Convert.ToInt32(data["id"]), sign_type, real_time_face);
                    info["act"] = 1;
                    // The LED controller is created for each recognized entry, and its config
                    // decides whether anything is shown.
                    Controller.Led Led = new Controller.Led();
                    Console.WriteLine("Led:" + Led);
                    if (Convert.ToInt32(Led.config["isLed"]) == 1)
                    {
                        string type = "";

                        // Values outside 0 to 4 leave the status text empty.
                        switch (Convert.ToInt32(info["type"]))
                        {
                            case 0:
                                type = "无效";
                                break;
                            case 1:
                                type = "进门";
                                break;
                            case 2:
                                type = "出门";
                                break;
                            case 3:
                                type = "重复进门";
                                break;
                            case 4:
                                type = "重复出门";
                                break;
                        }
                        string contentstr = "姓名:" + data["name"] + Led.Space();
                        contentstr += "部门:" + department_txt + Led.Space();
                        contentstr += "职位:" + position_txt + Led.Space();
                        contentstr += "状态:" + type + Led.Space();
                        contentstr += "打卡时间:" + DateTime.Now.ToString("HH:mm:ss");
                        Console.WriteLine("contentstr:" + contentstr);
                        // The board text is sent on its own thread, so ClockIn does not wait for
                        // the display.
                        Thread Thread_SendContent = new Thread(o => Led.SendContent(o.ToString()));
                        Thread_SendContent.Start(contentstr);
                        // This one-shot timer switches the board back to the head-count display
                        // after ContentSwitchTime seconds. It replaces the timer of the last entry,
                        // so only this entry's handler runs.
                        Program.DisposableTimer.Dispose();
                        Program.DisposableTimer = new System.Timers.Timer();
                        Program.DisposableTimer.Interval = Convert.ToInt32(Led.config["ContentSwitchTime"]) * 1000;
                        Program.DisposableTimer.Elapsed += new System.Timers.ElapsedEventHandler(Led.CensusDate);
                        Program.DisposableTimer.AutoReset = false;//执行一次
                        Program.DisposableTimer.Start();
                    }
                    // Every recognized entry starts a full upload pass on a new thread.
                    // Overlapping passes are kept apart by the is_upload marking in
                    // UploadAttendance.
                    Thread Thread_UploadAttendance = new Thread(() => UploadAttendance());
                    Thread_UploadAttendance.Start();
                }
            }
            // The census and time are added on every path, including unknown people and devices,
            // before the page's fnNewPeopleEntry function receives info.
            info.Add("census", CensusDate());
            info.Add("time", DateTime.Now.ToString("HH:mm:ss"));
            Console.WriteLine("----------------info-----------:" + info);
            Program.ExecuteJavascript("fnNewPeopleEntry", JsonConvert.SerializeObject(info));
        }
        /// <summary>
        /// 根据ID获取名称
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string Department(string id, JArray data)
        {
            // Runs a linear search over rows with id and name; returns null when no id matches,
            // which callers concatenate or pass on as is.
            foreach (JObject item in data)
            {
                if (id == item["id"].ToString()) return item["name"].ToString();
            }
            return null;
        }

        /// <summary>
        /// 人脸心跳
        /// </summary>
        /// <param name="mac"></param>
        public static void FaceRecognitionHeartBeat(string mac)
        {
            // The MAC is uppercased so it matches the form FaceRecognitionPush uses for its
            // lookup; Save receives the MAC and the current time as JSON.
            Controller.FaceRecognition model = new Controller.FaceRecognition();
            JObject where = new JObject() {
                { "mac",mac.ToUpper() },
                { "heart_beat_at",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
            };
            model.Save(JsonConvert.SerializeObject(where));
        }

        /// <summary>
        /// 人脸心跳
        /// </summary>
        /// <param name="device_key"></param>
        public static void FaceRecognitionYfHeartBeat(string device_key)
        {
            // The key is uppercased to match FaceRecognitionYfPush's lookup.
            // DeviceHeartBeatYfThirdParty calls this with the key each device reports.
            Controller.FaceRecognitionYf model = new Controller.FaceRecognitionYf();
            JObject where = new JObject() {
                { "device_key",device_key.ToUpper() },
                { "heart_beat_at",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
            };
            model.Save(JsonConvert.SerializeObject(where));
        }
        /// <summary>
        /// 打卡数据入库
        /// </summary>
        /// <param name="personnel_id">签到人员id</param>
        /// <param name="sign_type">识别类型</param>
        /// <param name="real_time_face">现场抓拍图</param>
        /// <returns>签到类型</returns>
        public static int AttendanceRecord(int personnel_id, int sign_type, string real_time_face)
        {
            // Only today's records, from midnight to 23:59:59 local time, are compared.
            string time = DateTime.Now.ToString("yyyy-MM-dd");
            // Only plain entries (1) and exits (2) are considered, newest first. Repeats (3, 4)
            // and invalid rows (0) never serve as the comparison point.
            string sql = " WHERE personnel_id=" + personnel_id + " AND sign_type IN (1,2) "
                         + " AND create_at BETWEEN '" + time + " 00:00:00' AND '" + time + " 23:59:59' ORDER BY id DESC";
            JArray query = Fun.JsonA(DB.Select("attendance_record", "sign_type", sql));
            if (query.Count != 0)
            {
                // A direction equal to the last plain one is stored as a repeat: 1 becomes 3 and 2
                // becomes 4. A third entry in a row still compares against the last 1 and is also
                // stored as 3. Direction 0 never matches, so it is stored as 0.
                if (Convert.ToInt32(query[0]["sign_type"]) == sign_type)
                {
                    sign_type += 2;
                }
            }
            Hashtable table = new Hashtable {
                { "personnel_id",personnel_id},
                { "sign_type",sign_type},
                { "real_time_face",real_time_face }
            };
            // The row is inserted with the adjusted type, and that same type is returned for
            // display.
            DB.Insert("attendance_record", table);
            return sign_type;
        }
        /// <summary>
        /// 当天一直在现场的人员统计
        /// </summary>
        /// <returns></returns>
        public static JArray CensusDate()
        {
            string time = DateTime.Now.ToString("yyyy-MM-dd");//当前时间
            // Today's non-zero records are grouped per person, type and position, giving each
            // group's latest time and count; rows of types 3 and 4 come back too but are dropped
            // below.
            string sql = "SELECT "
                       + "	max(a.create_at) AS sign_date,a.personnel_id,a.sign_type,count(a.personnel_id) AS sum,p.position "
                       + "FROM "
                       + "	attendance_record AS a"
                       + "  JOIN personnel_details AS p ON a.personnel_id = p.id "
                       + "WHERE "
                       + "	a.sign_type != 0 AND "
                       + "	a.create_at BETWEEN '" + time + " 00:00:00' AND '" + time + " 23:59:59'"
                       + "GROUP BY a.personnel_id,a.sign_type,p.position";
            using SQLiteDataReader data = DB.ExecuteQuery(sql);
            Hashtable table = new Hashtable();
            JArray a = new JArray();
            JArray b = new JArray();
            while (data.Read())
            {
                JObject item = new JObject {
                    { "sign_date",data["sign_date"].ToString()},
                    { "personnel_id",data["personnel_id"].ToString()},
                    { "sum",data["sum"].ToString()},
                    { "position",data["position"].ToString() }
                };
                // Only entries (a) and exits (b) are kept; other types fall through the switch.
                switch (Convert.ToInt32(data["sign_type"]))
                {
                    case 1:
                        a.Add(item);
                        break;
                    case 2:
                        b.Add(item);
                        break;
                }
            }
            // A person counts as on site when no exit of theirs is at or after their latest entry.
            // For example, an entry at 08:00, an exit at 12:00 and an entry at 13:00 give 13:00
            // against 12:00, so the person is counted.
            foreach (JObject A in a)
            {
                int has_left = 0;//是否已出门
                DateTime A_time = Convert.ToDateTime(A["sign_date"]);
                foreach (JObject B in b)
                {
                    DateTime B_time = Convert.ToDateTime(B["sign_date"]);
                    if (A["personnel_id"].ToString() == B["personnel_id"].ToString() && DateTime.Compare(A_time, B_time) <= 0)
                    {
                        has_left = 1;
                        break;
                    }
                }
                if (has_left == 1) continue;
                string position = A["position"].ToString();
                // Counts are keyed by position id, so each person counted adds one to their
                // position.
                if (table.ContainsKey(position)) table[position] = (int)table[position] + 1;
                else table.Add(position, 1);
            }
            string[] keys = new string[table.Count];
            int[] values = new int[table.Count];
            table.Keys.CopyTo(keys, 0);
            table.Values.CopyTo(values, 0);
            // The keys are sorted along with their counts in ascending order, and both arrays are
            // then reversed to give the largest first; counts {A:2, B:5} come out as B, then A.
            Array.Sort(values, keys);//排序
            Array.Reverse(values);//倒序
            Array.Reverse(keys);
            JArray department = Fun.JsonA(DB.Select("department", "id,name", null));//部门
            JArray datalist = new JArray();
            for (int i = 0; i < keys.Length; i++)
            {
                // The position id becomes a name; an id missing from the department table gives a
                // null position.
                string position_txt = Department(keys[i], department);
                datalist.Add(new JObject {
                    { "position",position_txt},
                    { "number",values[i]}
                });
            }
            return datalist;
        }

        /// <summary>
        /// 上传人员
        /// </summary>
        public static void UploadPersonnel()
        {
            // Nothing is attempted when Fun.IsVisit reports the server unreachable, and rows stay
            // pending for a later run.
            if (!Fun.IsVisit(Program.Url)) return;
            Controller.Personnel PersonnelModel = new Controller.Personnel();
            JArray department = Fun.JsonA(DB.Select("department", "id,name", null));//部门
            JArray personnel = Fun.JsonA(DB.Select("personnel_details", "*",
                " WHERE is_upload=0 AND (name != NULL OR name != \"\") AND (idcard != NULL OR idcard != \"\")"));
            // Returns before reading the config when nothing is pending, so the config checks
            // below only log when there is work.
            if (personnel.Count()<=0) return;
            JObject basicData = Fun.JsonO(DB.GetConfig("basicParameter", false));
            string projectNo = basicData["projectNo"].ToString();
            if (projectNo == "")
            {
                Fun.SystemLog("上传人员信息", "上传失败，项目编码为空");
                return;
            }
            // Code is the machine code that Verification writes into the config.
            string code = basicData["Code"].ToString();
            if (code == "")
            {
                Fun.SystemLog("上传人员信息", "上传失败，机器码为空");
                return;
            }
            foreach (JObject item in personnel)
            {
                string now_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string department_id = item["department"].ToString();
                string position_id = item["position"].ToString();
                // Department and position are sent as "id#name", the same form ObtainPersonnel
                // splits when reading people back.
                JObject data = new JObject {
                    { "project_id",projectNo},
                    { "name",item["name"]},
                    { "sex",item["sex"]},
                    { "nation",item["nation"]},
                    { "birthday",item["birthday"]},
                    { "address",item["address"]},
                    { "idcard",item["idcard"]},
                    { "idcard_sha1",item["idcard_sha1"]},
                    { "cert_org",item["cert_org"]},
                    { "validity_period",item["validity_period"]},
                    { "id_card_pic", Fun.UploadImage(item["id_card_pic"])},
                    { "id_card_pic_positive",Fun.UploadImage(item["id_card_pic_positive"])},
                    { "id_card_pic_negative",Fun.UploadImage(item["id_card_pic_negative"])},
                    { "photo",Fun.UploadImage(item["photo"])},
                    { "department",department_id+"#"+Department(department_id,department)},
                    { "position",position_id+"#"+Department(position_id,department)},
                    { "phone",item["phone"]},
                    { "upload_at",now_date},
                    { "status",item["status"]},
                    { "is_deleted",item["is_deleted"]}
                };
                // A card number is sent only when one is stored.
                if (item["card_no"].ToString() != "") {
                    data.Add("card_no",item["card_no"]);
                }
                JObject result = Fun.Request("POST", Program.Url + "/api/client/upload_personnel", "info=" + JsonConvert.SerializeObject(data) + "&code=" + code);
                // A null response is treated as a network failure. The person stays is_upload=0
                // and is retried on the next call.
                if (result == null)
                {
                    Fun.SystemLog("上传人员信息", "上传失败,请检查网络连接");
                    continue;
                }
                // A rejected upload is logged with both the response and the payload, and the
                // person stays pending.
                if (Convert.ToInt32(result["code"]) != 1)
                {
                    Fun.SystemLog("上传人员信息", "上传失败:" + JsonConvert.SerializeObject(result), JsonConvert.SerializeObject(data));
                }
                else
                {
                    // On success the update payload carries idcard_sha1, marks the person uploaded
                    // and records the same upload time that was sent.
                    JObject param = new JObject {
                        { "idcard_sha1",item["idcard_sha1"]},
                        { "is_upload",1},
                        { "upload_at",now_date},
                        { "is_deleted",item["is_deleted"]},
                    };
                    // A non-zero platform id from the server is stored. UploadAttendance only
                    // sends records for people who have one.
                    if (Convert.ToInt32(result["data"]) != 0) {
                        param.Add("platform_id",result["data"]);
                    }
                    PersonnelModel.Save(JsonConvert.SerializeObject(param));
                }
            }
        }

        /// <summary>
        /// 线程中上传考勤记录
        /// </summary>
        public static void UploadAttendance()
        {
            // Exists so the upload can be started on a Thread or called directly, with the same
            // body as the timer overload.
            UploadAttendance(null, null);
        }
        /// <summary>
        /// 上传考勤记录
        /// </summary>
        public static void UploadAttendance(object sender = null, ElapsedEventArgs e = null)
        {
            // The same reachability and config checks as UploadPersonnel run first, so nothing is
            // marked while the server is down.
            if (!Fun.IsVisit(Program.Url)) return;
            JObject basicData = Fun.JsonO(DB.GetConfig("basicParameter", false));
            string projectNo = basicData["projectNo"].ToString();
            if (projectNo == "")
            {
                Fun.SystemLog("上传考勤信息", "上传失败，项目编码为空");
                return;
            }
            string code = basicData["Code"].ToString();
            if (code == "")
            {
                Fun.SystemLog("上传考勤信息", "上传失败，机器码为空");
                return;
            }
            // Only records of people who are not deleted, have status 1 and already have a
            // platform id are selected. All others stay at 0 until those conditions hold.
            string sql = "SELECT "
                         + "	a.*,p.platform_id "
                         + "FROM "
                         + "	attendance_record AS a"
                         + "  JOIN personnel_details AS p ON a.personnel_id = p.id "
                         + "WHERE "
                         + "	a.is_upload = 0 AND "
                         + "   p.is_deleted = 0 AND "
                         + "   p.status = 1 AND"
                         + "   p.platform_id IS NOT NULL";
            // The pending rows are read in full before they are marked, since a reader left open
            // would skip the rows the update below takes out of its WHERE.
            System.Data.DataTable rows = new System.Data.DataTable();
            rows.Load(DB.ExecuteQuery(sql));
            // The rows read are marked 2 before they are sent, so a second run that starts during
            // this one cannot pick them up again; rows the select skipped stay 0 for a later run.
            // Each batch later sets its own ids to 1 on success or back to 0 on failure, which
            // makes them eligible on the next run.
            DB.Edit("attendance_record", "id", new Hashtable { { "is_upload", 2 } }, String.Join(",", rows.Rows.Cast<System.Data.DataRow>().Select(r => r["id"])));//将读取的未上传记录暂时打上 2，避免重复上传
            // list holds the payload of the current batch, and upload_success_id holds the
            // matching local ids, comma-terminated.
            JArray list = new JArray();
            string upload_success_id = "";
            foreach (System.Data.DataRow data in rows.Rows)
            {
                list.Add(new JObject {
                    { "personnel_id",data["platform_id"].ToString()},
                    { "project_id",projectNo},
                    { "real_time_face",Fun.UploadImage(data["real_time_face"].ToString())},
                    { "sign_type",data["sign_type"].ToString()},
                    { "sign_date",data["create_at"].ToString()}
                });
                // Each row waits one second, so a full batch of 100 takes at least 100 seconds to
                // build.
                Thread.Sleep(1000);
                upload_success_id += data["id"] + ",";
                // Records go out in batches of 100; with 250 pending, two batches of 100 are sent
                // here and the remaining 50 after the loop.
                if (list.Count() == 100)//请求数到达100后发送
                {
                    UploadAttendance(list, upload_success_id, code);
                    list = new JArray();
                    upload_success_id = "";
                }
            }
            if (list.Count() != 0)
            {//发送最后剩下的请求
                // The remainder batch is sent only if non-empty, so a run with no pending rows
                // sends no request.
                UploadAttendance(list, upload_success_id, code);
            }
        }
        /// <summary>
        ///  上传考勤记录（最多一次传100条记录）
        /// </summary>
        /// <param name="data"></param>
        public static void UploadAttendance(JArray data, string upload_success_id, string code)
        {
            // Every outcome writes the batch's final state: 1 on success, 0 on failure or on an
            // exception, so no id stays at 2 after this call returns.
            try
            {
                JObject result = Fun.Request("POST", Program.Url + "/api/client/upload_attendance", "info=" + JsonConvert.SerializeObject(data) + "&code=" + code);
                // A null response and any code other than 1 both count as failure.
                if (result == null || Convert.ToInt32(result["code"]) != 1)
                {
                    // The trailing comma from the id list is removed before the ids are used in
                    // the update.
                    DB.Edit("attendance_record", "id", new Hashtable { { "is_upload", 0 } }, upload_success_id.TrimEnd(','));
                    Fun.SystemLog("上传考勤", "上传失败:" + result, JsonConvert.SerializeObject(result));
                }
                else DB.Edit("attendance_record", "id", new Hashtable { { "is_upload", 1 } }, upload_success_id.TrimEnd(','));
            }
            catch (Exception e)
            {
                DB.Edit("attendance_record", "id", new Hashtable { { "is_upload", 0 } }, upload_success_id.TrimEnd(','));
                Fun.SystemLog("上传考勤", "上传失败", e.ToString());
            }
        }

        /// <summary>
        /// 线程中获取人员
        /// </summary>
        public static void ObtainPersonnel()
        {
            // Exists so the download can be started on a Thread or called directly, with the same
            // body as the timer overload.
            ObtainPersonnel(null, null);
        }
        /// <summary>
        /// 获取人员
        /// </summary>
        public static void ObtainPersonnel(object sender, ElapsedEventArgs e)
        {
            if (!Fun.IsVisit(Program.Url)) return;
            JObject basicData = Fun.JsonO(DB.GetConfig("basicParameter", false));
            string projectNo = basicData["projectNo"].ToString();
            if (projectNo == "")
            {
                Fun.SystemLog("获取人员信息", "获取失败，项目编码为空");
                return;
            }
            string code = basicData["Code"].ToString();
            if (code == "")
            {
                Fun.SystemLog("获取人员信息", "获取失败，机器码为空");
                return;
            }
            //先上传已经入库的人员，防止丢人员
            UploadPersonnel();
            // The request sends the project code and machine code; the response's code field
            // selects the branch below.
            JObject now_data = Fun.Request("POST", Program.Url + "/api/client/obtain_personnel", "project_id=" + projectNo + "&code=" + code);
            if (now_data == null)
            {
                Fun.SystemLog("获取人员信息", "获取失败，服务器返回错误");
                return;
            }
            // Code 0 ends quietly, code 2 is logged, and code 3 clears the stored registration
            // code; any other code proceeds to import the data array.
            int code_id = Convert.ToInt32(now_data["code"]);
            if (code_id == 0) return;
            if (code_id == 2)
            {
                Fun.SystemLog("获取人员信息", "获取失败:" + now_data, JsonConvert.SerializeObject(now_data));
                return;
            }
            if (code_id == 3)//注册码有误
            {
                // With the registration code cleared, Verification reports the software as
                // unregistered on its next run.
                basicData["registerCode"] = "";
                DB.EditConfig("basicParameter", JsonConvert.SerializeObject(basicData));
                Fun.SystemLog("获取人员信息", "获取失败:" + now_data, JsonConvert.SerializeObject(now_data));
                Fun.KillPortProgram(3267);//注册码有误跳转到登陆页
                return;
            }
            Controller.Personnel PersonnelModel = new Controller.Personnel();//添加人员模型
            string now_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Console.WriteLine("----data-Count----" + now_data["data"].Count());
            Controller.Department DepartmentModel = new Controller.Department();//添加部门和职位
            foreach (JToken _personnel in now_data["data"])
            {
                Console.WriteLine("----personnel---" + _personnel);
                // Imported people are stored with is_upload=1 because they came from the server,
                // so UploadPersonnel does not send them back.
                JObject datalist = new JObject {
                    { "platform_id", _personnel["id"] },
                    { "name", _personnel["name"] },
                    { "sex", _personnel["sex"] },
                    { "nation", _personnel["nation"] },
                    { "birthday", _personnel["birthday"] },
                    { "address", _personnel["address"] },
                    { "idcard", _personnel["idcard"] },
                    { "idcard_sha1", _personnel["idcard_sha1"] },
                    { "cert_org", _personnel["cert_org"] },
                    { "validity_period", _personnel["validity_period"] },
                    { "id_card_pic",Fun.DownloadImage(_personnel["id_card_pic"].ToString(),"personnel\\photoCardPhoto\\")},
                    { "id_card_pic_positive",Fun.DownloadImage(_personnel["id_card_pic_positive"].ToString(),"personnel\\photoCardPhotoPosition\\")},
                    { "id_card_pic_negative",Fun.DownloadImage(_personnel["id_card_pic_negative"].ToString(),"personnel\\photoCardPhotoNegative\\")},
                    { "photo",Fun.DownloadImage(_personnel["photo"].ToString(),"personnel\\photo\\")},
                    { "phone", _personnel["phone"] },
                    { "send_at", now_date},
                    { "status", _personnel["status"] },
                    { "is_deleted", _personnel["is_deleted"] },
                    { "is_upload",1 }
                };
                // Department values arrive as "id#name"; "12#Sales" saves department 12 named
                // Sales and links the person to id 12.
                if (_personnel["department"].ToString() != "")
                {
                    string[] department = Regex.Split(_personnel["department"].ToString(), "#", RegexOptions.IgnoreCase);
                    Console.WriteLine("----department---" + department);
                    // A value with no "#" or an empty side is skipped, leaving the person without
                    // a department.
                    if (department.Length > 1 && department[0] != "" && department[1] != "")
                    {
                        // Departments are saved with is_position 0 and positions with is_position
                        // 1 in the same table. This is why Department() can resolve both.
                        DepartmentModel.Save(new JObject {
                            { "is_position", 0 },
                            { "id", department[0] },
                            { "name", department[1] }
                        });
                        datalist.Add("department", department[0]);
                    }
                }
                if (_personnel["position"].ToString() != "")
                {
                    string[] position = Regex.Split(_personnel["position"].ToString(), "#", RegexOptions.IgnoreCase);
                    if (position.Length > 1 && position[0] != "" && position[1] != "")
                    {
                        DepartmentModel.Save(new JObject {
                            { "is_position", 1 },
                            { "id", position[0] },
                            { "name", position[1] }
                        });
                        datalist.Add("position", position[0]);
                    }
                }
                if (_personnel["card_no"].ToString() != "")
                {
                    datalist.Add("card_no", _personnel["card_no"]);
                }
                // Each person is saved on its own thread, so the method returns before those saves
                // finish.
                Thread Thread_Save = new Thread(o => PersonnelModel.Save(o.ToString()));
                Thread_Save.Start(JsonConvert.SerializeObject(datalist));
            }
        }

        /// <summary>
        /// 清除过了期限的实时抓拍图片
        /// </summary>
        public static void OverdueClearanceRealTimeFace()
        {
            OverdueClearanceRealTimeFace(null, null);
        }
        /// <summary>
        /// 清除过了期限的实时抓拍图片
        /// </summary>
        public static void OverdueClearanceRealTimeFace(object sender, ElapsedEventArgs e)
        {
            // Captures are kept under Photo\RealTimeFace in one subfolder per day, as written by
            // ClockIn.
            string path = Program.PATH + "Photo\\RealTimeFace\\";
            if (!System.IO.Directory.Exists(path)) return;
            string[] RealTimeFace = System.IO.Directory.GetDirectories(path);
            // The cutoff is the day seven days back, written as a yyyyMMdd number, so comparing as
            // integers orders the days correctly.
            int date = Convert.ToInt32(DateTime.Now.AddDays(-7).ToString("yyyyMMdd"));
            foreach (string item in RealTimeFace)
            {
                // A folder whose last eight characters are not greater than the cutoff is deleted
                // with all its files. A folder name that does not end in eight digits makes
                // Convert.ToInt32 throw.
                if (date >= Convert.ToInt32(item.Substring(item.Length - 8)))
                {
                    System.IO.Directory.Delete(item, true);
                }
            }
        }
        #region 答题心跳（圆方三方）
        /// <summary>
        /// 获取设备列表
        /// </summary>
        public static void DeviceHeartBeatYfThirdParty()
        {
            DeviceHeartBeatYfThirdParty(null, null);
        }
        /// <summary>
        /// 获取设备列表
        /// </summary>
        public static void DeviceHeartBeatYfThirdParty(object sender, ElapsedEventArgs e)
        {
            // Every registered device of this kind is polled by its stored IP address.
            JArray query = Fun.JsonA(DB.Select("equipment_face_recognition_yf", "ip", ""));
            if (query.Count() == 0) return;
            foreach (JToken item in query)
            {
                // Devices that do not answer a ping get no heartbeat, so their last heartbeat time
                // stays as it was.
                if (!Fun.Ping(item["ip"].ToString())) continue;//ping不通
                JObject result = Equipment.FaceRecognitionYf.GetDeviceKey(item["ip"].ToString());
                if (result == null) continue;
                if (!result.ContainsKey("data")) continue;
                // The device reply's success flag is a JSON boolean, whose ToString gives "False"
                // when the device reports failure.
                if (result["success"].ToString() == "False") continue;
                // The heartbeat is recorded under the key the device reports, not the one stored
                // for that address.
                FaceRecognitionYfHeartBeat(result["data"].ToString());
            }
        }
        #endregion
    }
}
