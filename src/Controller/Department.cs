/*
 * Handles the department table: listing, adding with a duplicate check, deleting and editing by
 * id, and uploading to the platform. The upload first checks that the platform is reachable and
 * that the project number and machine code are set. It then maps each department row to the
 * platform's fields, swapping the local principal id for that person's platform id, and posts the
 * whole list in one request. Rows whose is_position is "1" are left out of the upload.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net.Sockets;
using cysarex.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Controller
{
    class Department
    {
        /// <summary>
        /// 表名
        /// </summary>
        private string tableName = "department";
        /// <summary>
        /// 获取所有
        /// </summary>
        /// <param name="data">json参数</param>
        public string Get(string data)
        {
            string list = DB.Select(tableName);
            return Fun.re_json(list);
        }

        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="data">json参数</param>
        public string Add(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            // The replacement runs on the whole JSON text, so every '#' in any key or value
            // becomes 楼, not only in the name.
            data = data.Replace("#", "楼");  //替换特殊字符
            Hashtable arr = Fun.Json(data);
            // A row counts as a duplicate only when both name and is_position match, so one name
            // may exist once for each is_position value.
            string where = DB.Where(new Hashtable() { { "equal", "name,is_position" } }, arr);
            // Only one id is fetched, since any match is enough to refuse the insert.
            JArray list = JArray.Parse(DB.Select(tableName, "id", where, 1, 1, false, null));
            if (list.Count != 0)
            {
                return Fun.re_str("添加失败,该值已存在", 0);
            }
            else
            {
                bool b = DB.Insert(tableName, arr);
                return Fun.re_str(b ? "添加成功" : "添加失败", b ? 1 : 0);
            }
        }

        public string Delete(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            // The request must carry an id key. Without one the Hashtable gives null and ToString
            // throws.
            bool b = DB.Delete(tableName, Fun.Json(data)["id"].ToString());
            return Fun.re_str(b ? "删除成功" : "删除失败", b ? 1 : 0);
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="data">json参数</param>
        public string Edit(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            bool b = DB.Edit(tableName, "id", Fun.Json(data));
            return Fun.re_str(b ? "修改成功" : "修改失败", b ? 1 : 0);
        }

        /// <summary>
        /// 上传部门信息
        /// </summary>
        /// <param name="data">json参数</param>
        public string UploadDepartmentInfo(string data)
        {
            if (!Fun.IsVisit(cysarex.Program.Url))
            {
                return Fun.re_str("无法连接平台，请检查网络，上传失败",0);
            }
            // basicParameter is read as a JSON object, and both projectNo and Code must be present
            // and non-empty before anything is sent.
            JObject arr = Fun.JsonO( DB.GetConfig("basicParameter"));
            string projectNo = arr["projectNo"].ToString();
            string Code = arr["Code"].ToString();
            if (projectNo == "")
            {
                return Fun.re_str("上传失败，项目编码为空", 0);
            }
            if (Code == "")
            {
                return Fun.re_str("上传失败，机器码为空", 0);
            }
            JArray list = JArray.Parse(DB.Select(tableName));
            JArray jarr = new JArray();
            foreach (JObject i in list)
            {
                if (i["is_position"].ToString() == "1")
                    continue;
                // An empty principal_id leaves both personnel fields null in the upload.
                string principal_id = i["principal_id"].ToString();
                string platform_id = null;
                string principal_name = null;
                if (principal_id!="")
                {
                    // The principal is looked up by numeric id and the first result row is read
                    // directly, so the person must exist in personnel_details. For example,
                    // principal_id 12 queries WHERE id=12, and an empty platform_id there sends
                    // null for both id and name.
                    platform_id = JObject.Parse(JArray.Parse(DB.Select("personnel_details", "platform_id"," WHERE id="+Convert.ToInt64(principal_id)+" "))[0].ToString())["platform_id"].ToString();
                    if (platform_id == "")
                    {
                        platform_id = null;
                        principal_name = null;
                    }
                    else
                    {
                        principal_name = i["principal_name"].ToString();
                    }
                }
                // Each entry pairs the department name with the project number; the principal
                // fields may be null.
                jarr.Add(new JObject()
                {
                    {"name",i["name"]},
                    {"project_id",projectNo},
                    {"personnel_id",platform_id},
                    {"personnel_name",principal_name},
                });
            }

            // The JSON list is URL-encoded, so names with & + = reach the platform whole.
            JObject json = Fun.Request("POST", cysarex.Program.Url + "/api/client/upload_department_info", "info=" + Fun.UrlEncode(JsonConvert.SerializeObject(jarr)) + "&code="+ Code + "&project_id="+ projectNo);
            // Only code 1 counts as success; otherwise the whole platform reply goes into the
            // failure message.
            if (Convert.ToInt32(json["code"])!=1)
            {
                return Fun.re_str("上传失败:" + JsonConvert.SerializeObject(json), 0);
            }
            return Fun.re_str("上传部门信息成功", 1);
        }

        /// <summary>
        /// 保存
        /// </summary>
        public void Save(JObject data)
        {
            // A stored id is updated in place, keeping its other fields; an unknown id is added
            // with that id.
            if (!DB.Edit(tableName, "id", Fun.Json(JsonConvert.SerializeObject(data))))
                Add(JsonConvert.SerializeObject(data));
        }

    }
}
