using System.Collections;
using cysarex.Service;

namespace Controller
{
    class Personnel
    {
        /// <summary>
        /// 表名
        /// </summary>
        private string tableName = "personnel_details";

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="data">json参数</param>
        public string Save(string data)
        {
            if (data == "")
                return Fun.re_str("参数缺失");
            var arr = Fun.Json(data);
            // A person is identified by the ID card hash, deleted or not, so a known hash updates
            // that row and a new one inserts a row.
            string where = DB.Where(new Hashtable() { { "equal", "idcard_sha1" } }, arr, false);
            string id = DB.Select(tableName, "id", where, 1, 1, false, null);
            bool b;
            if (id == "{}" || id == "[]")
            {
                b = DB.Insert(tableName, arr);
            }
            else
            {
                b = DB.Edit(tableName, "idcard_sha1", arr, null, where);
            }
            return Fun.re_str(b ? "人员保存成功" : "人员保存失败", b ? 1 : 0);
        }
    }
}
