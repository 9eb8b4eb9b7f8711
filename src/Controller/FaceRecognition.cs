using System.Collections;
using cysarex.Service;

namespace Controller
{
    /// <summary>
    /// Face-recognition terminals (Topsee) that report by heartbeat and push.
    /// </summary>
    class FaceRecognition
    {
        /// <summary>
        /// 表名
        /// </summary>
        private string tableName = "equipment_face_recognition";

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="data">json参数</param>
        public string Save(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            var arr = Fun.Json(data);
            // Terminals are identified by MAC, so a heartbeat of a known MAC updates its row.
            string where = DB.Where(new Hashtable() { { "equal", "mac" } }, arr);
            string id = DB.Select(tableName, "id", where, 1, 1, false, null);
            bool b;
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
    }
}
