/*
 * Serves the attendance pages with three requests. One returns a filtered, paged list of
 * attendance records joined with personnel details. One returns the statistics from
 * Logic.CensusDate as JSON. One starts the attendance upload on a background thread.
 */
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
   class Attendance
    {
        /// <summary>
        /// 获取考勤记录积分页
        /// </summary>
        /// <param name="data">json参数</param>
        public string Get(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            Hashtable arr = Fun.Json(data);
            // Keys are grouped by match kind: partial match on name, idcard and card_no, exact
            // match on sign_type, department and position, and a range on the record's create_at.
            string where = DB.Where(new Hashtable() { { "like", "name,idcard,card_no" }, { "equal", "sign_type,department,position" }, { "between", "a.create_at" } }, arr);
            string field = "personnel_id,card_no,sign_type,a.create_at,name,idcard,department,position,a.is_upload";
            // A missing page or size becomes 0, as Convert.ToInt32 gives for null. Records come
            // newest first by a.id.
            string list = DB.Select("attendance_record AS a JOIN personnel_details AS p ON a.personnel_id = p.id", field, where+" ORDER BY a.id DESC ", Convert.ToInt32(arr["page"]), Convert.ToInt32(arr["size"]), true, "a.id");
            return Fun.re_json(list);
        }

        /// <summary>
        /// 获取统计页
        /// </summary>
        /// <param name="data">json参数</param>
        public string Census(string data)
        {
            return Fun.re_json(JsonConvert.SerializeObject(Logic.CensusDate()));
        }

        /// <summary>
        /// 上传考勤信息
        /// </summary>
        /// <param name="data">json参数</param>
        public string UploadAttendance(string data)
        {
            // The reply is sent before the upload runs, so it carries no upload result.
            Thread t1 = new Thread(Logic.UploadAttendance);
            t1.Start();
            return Fun.re_str("正在上传考勤信息，具体反馈消息请前往系统日志管理查看");
        }

    }
}
