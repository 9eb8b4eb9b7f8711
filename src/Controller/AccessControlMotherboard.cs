using System;
using System.Collections;
using System.Linq;
using System.Threading;
using cysarex.Service;
using Equipment;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Controller
{
    class AccessControlMotherboard
    {
        /// <summary>
        /// 表名
        /// </summary>
        public string tableName = "access_control_motherboard";

        /// <summary>
        /// 获取所有
        /// </summary>
        /// <param name="data">json参数</param>
        public string Get(string data)
        {
            // Rows come back newest first because of the descending id order.
            return Fun.re_json(DB.Select(tableName, "*", " ORDER BY id DESC "));
        }

        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="data">json参数</param>
        public string Search(string data)
        {
            // The search runs on its own thread, so this call returns at once and the result
            // reaches the page through a script call.
            Thread thread = new Thread(SearchThread);
            thread.Start();
            return Fun.re_str("正在搜索。。。");
        }
        /// <summary>
        /// 搜索 - 线程
        /// </summary>
        public void SearchThread()
        {
            // Start is given the LAN addresses found by Fun.GetLANIP, not the stored rows. Its thread
            // is joined so that every board found is in MotherboardS; the boards then connect in
            // the background and store themselves when they report. Wait for that, so the list and
            // Initialization include the boards just found.
            Start(Fun.GetLANIP(true)).Join();
            Thread.Sleep(5000);
            // The page is sent the stored device list, which now holds the boards that reported.
            cysarex.Program.ExecuteJavascript("AccessControlMotherboardSearch", Get(null));
            // Initialization runs on the boards in MotherboardS; those that have not linked are
            // skipped.
            Execute("Initialization");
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
            // The serial number is the key, so saving a known sn updates that row and a new sn
            // inserts one.
            string where = DB.Where(new Hashtable() { { "equal", "sn" } }, arr);
            string id = DB.Select(tableName, "id", where, 1, 1, false, null);
            bool b;
            // An empty select may come back as either "{}" or "[]", and both are taken to mean the
            // device is not stored yet.
            if (id == "{}" || id == "[]")
            {
                b = DB.Insert(tableName, arr);
            }
            else
            {
                b = DB.Edit(tableName, "sn", arr, null, where);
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
            // A missing "id" key makes the indexer return null and throws here.
            bool b = DB.Delete(tableName, Fun.Json(data)["id"].ToString());
            return Fun.re_str(b ? "删除成功" : "删除失败", b ? 1 : 0);
        }

        /// <summary>
        /// 添加门禁卡
        /// </summary>
        /// <param name="data">json参数</param>
        public string AddCard(string data)
        {
            // The payload is passed as the thread argument and turned back into a string before
            // use.
            ParameterizedThreadStart pts = o =>
            {
                AddCardThread(o.ToString());
            };
            Thread thread = new Thread(pts);
            thread.Start(data);
            return Fun.re_str("正在添加。。。");
        }

        /// <summary>
        /// 添加门禁卡 - 线程
        /// </summary>
        public void AddCardThread(string data)
        {
            Hashtable arr = Fun.Json(data);
            string where = " WHERE (card_no != NULL OR card_no != \"\") ";
            // "all" sends every person to the boards; otherwise personnel_id must be a JSON array
            // of ids.
            if (arr["personnel_id"].ToString() != "all")
            {
                ArrayList personnel_id = Fun.Json(arr["personnel_id"].ToString(), true);
                string ids = null;
                foreach (object i in personnel_id)
                {
                    // Each id goes through Convert.ToInt64, so a non-numeric id throws instead of
                    // being built into the SQL text.
                    ids += Convert.ToInt64(i) + ",";
                }

                where += " AND id IN(" + (ids ?? "").TrimEnd(',') + ") ";
            }

            string personnel = DB.Select("personnel_details", "id,name,card_no,status,is_deleted", where);
            JArray jarr = Fun.JsonA(personnel);
            Console.WriteLine("------personnel-------:"+jarr);
            // Each person is sent to every loaded board in turn, one person after another.
            foreach (JObject i in jarr)
            {
                Execute("AddCard", i);
            }
            cysarex.Service.Fun.SystemLog("设备管理-门禁设备", "人员添加完成");
            cysarex.Program.ExecuteJavascript("PersonnelAddedToEquipment", Fun.re_str("人员添加完成，如果有失败消息将会在系统日志管理进行反馈"));
        }

        /// <summary>
        /// 加载设备
        /// </summary>
        public Thread Start(JArray ips = null)
        {
            // The boards are added on a separate thread, so callers cannot count on MotherboardS
            // being full when this returns; the thread is returned for callers that wait for it.
            Thread thread = new Thread(new ThreadStart(() =>
            {
                // With no ips given, every stored row is loaded; each entry must have an "ip"
                // field. An address whose board is already linked is not added again; one that never
                // linked is replaced.
                JArray arr = ips == null ? Fun.JsonA(DB.Select(tableName)) : ips;
                foreach (JObject i in arr)
                {
                    lock (cysarex.Program.MotherboardS)
                    {
                        if (cysarex.Program.MotherboardS.Exists(m => m.IP == i["ip"].ToString() && m.link)) continue;
                        cysarex.Program.MotherboardS.RemoveAll(m => m.IP == i["ip"].ToString());
                        cysarex.Program.MotherboardS.Add(new Equipment.AccessControlMotherboard(i["ip"].ToString()));
                    }
                }
            }));
            thread.Start();
            return thread;
        }

        /// <summary>
        /// execute
        /// </summary>
        /// <param name="MethodName">方法名</param>
        public void Execute(string MethodName, JObject person = null)
        {
            // The method does nothing when no boards are loaded.
            if (cysarex.Program.MotherboardS != null && cysarex.Program.MotherboardS.Count > 0)
            {
                lock (cysarex.Program.MotherboardS)
                {
                    for (int i = 0; i < cysarex.Program.MotherboardS.Count; i++)
                    {
                        switch (MethodName)
                        {
                            case "Initialization":
                                cysarex.Program.MotherboardS[i].Initialization();
                                break;
                            case "AddCard":
                                string cardNo = person["card_no"].ToString();
                                //如果删除或禁用，先清空该卡权限
                                if (Convert.ToInt32(person["status"]) != 1 || Convert.ToInt32(person["is_deleted"])!=0)
                                    cardNo = "0";
                                // id and card number must parse as uint; negative or non-numeric
                                // values throw and stop the rest of the loop.
                                cysarex.Program.MotherboardS[i].AddCard(uint.Parse(person["id"].ToString()), person["name"].ToString(), uint.Parse(cardNo));
                                break;
                        }
                    }
                }
            }
        }


    }
}
