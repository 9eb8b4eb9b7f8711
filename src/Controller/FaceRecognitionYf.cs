/*
 * Keeps a table of face-recognition devices and syncs staff faces to them. Get lists the table,
 * and Save adds or updates a row by device_key. Delete removes a row, PersonCleanAll resets a
 * device, and SetUp launches an external tool. Search and SendPerson reply at once and do their
 * work on a background thread, which reports back through Program.ExecuteJavascript callbacks.
 * SearchThread saves each discovered device and then sends the refreshed list to the page.
 * SendPersonThread crops each person's face once, then adds or removes that person on every
 * requested device, collecting failures by device ip, or "all" when the photo itself fails.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using cysarex;
using cysarex.Service;

namespace Controller
{
    class FaceRecognitionYf
    {

        /**
       * 数据表名
       */
        private readonly string tableName = "equipment_face_recognition_yf";


        /// GET请求
        /// 设备数据
        /// 
        public string Get(string data)
        {
            // The argument is ignored, and every row comes back newest first (id descending) with
            // status 1.
            return Fun.re_json(DB.Select(tableName, "*", " ORDER BY id DESC "), 1);
        }

        /// Post请求
        /// 搜索设备
        /// 
        public string Search(string data)
        {
            // 开启线程
            Thread t = new Thread(new ThreadStart(SearchThread));
            // The thread is not joined, so the caller gets the "searching" reply before any device
            // is found, and results arrive later through the FaceRecognitionSearchYf callback.
            t.Start();
            return Fun.re_str("正在搜索。。。", 1);
        }

        public void SearchThread()
        {

            JArray ips = Equipment.FaceRecognitionYf.Search();
            if (ips.Count > 0)
            {
                Console.WriteLine("-------ips--------:" + ips);
                // Each found device is turned back into JSON text so it goes through the same
                // upsert path as a manual save.
                foreach (JObject ip in ips)
                {
                    // 保存设备信息
                    Save(JsonConvert.SerializeObject(ip));
                }
            }
            // This runs even when nothing was found, so the page always receives the full current
            // table after a search.
            Program.ExecuteJavascript("FaceRecognitionSearchYf", Get(null));

        }

        /// Post请求
        /// 保存设备
        /// 
        public string Save(string data)
        {
            if (data == "") return Fun.re_str("参数缺失", 1);
            Hashtable req = Fun.Json(data);
            // The condition matches on the device_key in the request, so finding the same device
            // again updates its row instead of adding a duplicate.
            string where = DB.Where(new Hashtable
            {
                {"equal","device_key"}
            }, req, false);

            string res = DB.Select(tableName, "id", where, 1, 1, false, null);
            bool isOk;
            // The select asks for at most one id, so an empty object or array text means no row
            // has this device_key yet.
            if (res == "{}" || res == "[]")
            {
                // 保存
                isOk = DB.Insert(tableName, req);
            }
            else
            {
                // 修改
                isOk = DB.Edit(tableName, "device_key", req, null, where);
            }
            return Fun.re_str(isOk ? "设备保存成功" : "设备保存失败", isOk ? 1 : 0);
        }

        /// Post请求
        /// 删除设备
        /// 
        public string Delete(string data)
        {
            if (data == "") return Fun.re_str("参数缺失", 1);
            // 删除该设备
            bool b = DB.Delete(tableName, Fun.Json(data)["id"].ToString());
            return Fun.re_str(b ? "删除成功" : "删除失败", b ? 1 : 0);
        }

        /// Post请求
        /// 清空设备数据
        /// 
        public string PersonCleanAll(string data)
        {
            if (data == "") return Fun.re_str("参数缺失", 1);
            JObject result = Equipment.FaceRecognitionYf.Reset(Fun.Json(data)["ip"].ToString());
            // A null reply from Reset is treated as the device being unreachable.
            if (result == null) return Fun.re_str("该设备异常，请检查是否在线", 0);
            // The flag is compared by its text, so only the exact string "False" counts as a
            // failure.
            if (result["success"].ToString() == "False") return Fun.re_str(" 清空设备数据失败:" + result, 0);
            return Fun.re_str("清空设备数据成功", 1);
        }

        /// Post请求
        /// 打开迅拓-S02人脸设置插件
        /// 
        public string SetUp(string data)
        {
            // The tool is started from the program folder, and the method returns without waiting
            // for it.
            Process.Start(Program.PATH + "face_tool_yf.exe");
            return Fun.re_str("打开迅拓-S02人脸设置插件", 1);
        }

        /// Post请求
        /// 添加白名单
        /// 
        public string SendPerson(string data)
        {
            // 开启线程
            Thread t = new Thread(new ParameterizedThreadStart(
                (o) =>
                {
                    SendPersonThread(o.ToString());
                }));
            t.Start(data);
            return Fun.re_str("正在添加。。。", 1);
        }

        public void SendPersonThread(string data)
        {
            JObject req = Fun.JsonO(data);
            string where = " WHERE (photo != NULL OR photo != \"\") ";
            // personnel_id is either the text "all" or a JSON array of ids.
            if (req["personnel_id"].ToString() != "all")
            {
                JArray ids = Fun.JsonA(req["personnel_id"].ToString());
                string pids = null;
                foreach (var id in ids)
                {
                    long pid;
                    // Only entries that parse as long are kept. For example, ["3","x",7] builds
                    // "3,7,", which is trimmed to "3,7".
                    if (long.TryParse(id.ToString(), out pid)) pids = pids + pid + ",";
                }
                where += " AND id IN(" + (pids ?? "").TrimEnd(',') + ") ";
            }
            // 获取名单
            JArray personnelArr = Fun.JsonA(DB.Select("personnel_details", "id,name,photo,status,is_deleted", where));

            // ip is a JSON array of device addresses, and each selected person is sent to every
            // one of them.
            JArray ips = Fun.JsonA(req["ip"].ToString());
            // 保存插入操作失败的编号集合
            JObject failed = new JObject();

            // Every failure is collected into failed instead of stopping the loop, so one bad
            // photo or device never blocks the remaining staff or devices.
            foreach (JObject personnel in personnelArr)
            {
                string imgFile = Program.PATH + "Photo\\" + personnel["photo"];
                // 人脸截取图存储目录
                string FacePath = Program.PATH + "Photo\\Clipper\\";
                if (!Directory.Exists(FacePath)) Directory.CreateDirectory(FacePath);
                // The crop file is named by the MD5 of the source path, so one photo always maps
                // to the same crop file.
                FacePath = FacePath + Fun.MD5Encrypt32(imgFile) + ".jpg";
                string faceFile = Fun.GetImageFace(imgFile, FacePath);
                // A photo with no detectable face fails for every device, so it is recorded under
                // "all" and no device is contacted for that person.
                if (faceFile == null)
                {
                    Fun.AddArrayToObject(ref failed, "all", "id:" + personnel["id"] + "，姓名:" + personnel["name"] + "，失败原因：可见光照片未识别出人脸信息");
                    continue;
                }
                // The cropped face, not the original photo, is base64 encoded and then URL encoded
                // for the device.
                string baseImg = Fun.UrlEncode(Fun.ImgToBase64String(FacePath));

                foreach (var ip in ips)
                {
                    string _ip = (string)ip;
                    if (_ip == null) return;
                    string id = personnel["id"].ToString();
                    // Deleted or disabled staff are removed from the device instead of added,
                    // which keeps each device in step with the staff status.
                    if (Convert.ToInt32(personnel["is_deleted"]) == 1)
                    {
                        // 永久删除后，同步至设备
                        Equipment.FaceRecognitionYf.PersonDelete(_ip, id);
                        continue;
                    }
                    if (Convert.ToInt32(personnel["status"]) == 0)
                    {
                        // 禁用后，同步至设备
                        Equipment.FaceRecognitionYf.PersonDelete(_ip, id);
                        continue;
                    }
                    // 人员添加到设备中
                    JObject result = Equipment.FaceRecognitionYf.PersonSave(_ip,
                        new JObject {
                            {"id",id},
                            {"name",personnel["name"]},
                            {"photo",baseImg}
                        }
                    );
                    // Any code other than "1" is recorded under this device's ip together with the
                    // device's message.
                    if (result["code"].ToString() != "1")
                    {
                        // 添加失败
                        Fun.AddArrayToObject(ref failed, _ip, "id:" + personnel["id"] + "，姓名:" + personnel["name"] + "，失败原因:" + result["msg"]);
                        continue;
                    }

                }

            }

            string failed_str = JsonConvert.SerializeObject(failed);
            // failed serializes to "{}" only when nothing was recorded, which marks full success.
            if (failed_str == "{}")
            {
                // 添加成功(系统日志)
                Fun.SystemLog("设备管理-人脸识别", "人员全部添加成功", null);
                Program.ExecuteJavascript("PersonnelAddedToEquipment", Fun.re_str("人员全部添加成功", 1));
            } else
            {
                // 添加失败(系统日志)
                Fun.SystemLog("设备管理-人脸识别", "添加至设备失败人员", failed_str);
                Program.ExecuteJavascript("PersonnelAddedToEquipment", Fun.re_json(failed_str, 1));
            }
        }

    }
}
