/*
 * A static helper keeps one shared SQLite connection to the database file under the program path,
 * and builds SQL for configuration lookups, paged JSON selects, counts, inserts, updates and
 * deletes. Every statement goes through the parameterized ExecuteQuery or ExecuteNonQuery, which
 * call Conn first to create or reopen the shared connection. Select asks TableInfo for column
 * names when the field list is "*", and asks Count for the row total before it pages with LIMIT.
 * Where turns a map of operator names to column lists into a clause that Select, Count and Edit
 * append verbatim. Insert, Edit and Delete pass values as numbered @v parameters and quote column
 * names through Column.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using cysarex.Service;

/// <summary>
/// 数据库方法类
/// </summary>
public class DB
{
    /// <summary>
    /// 数据库地址
    /// </summary>
    public static String Source = cysarex.Program.PATH + "SyrilinDb.sqlite";
    /// <summary>
    /// 连接数据库
    /// </summary>
    private static SQLiteConnection conn;

    /// <summary>
    /// 连接数据库（各线程共用一个连接，依次使用）
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private static void Conn()
    {
        // The connection is created lazily on first use and then reused. Synchronized on a static
        // method locks on the type, so Conn and the two parameterized executors run one at a time
        // across threads.
        if (conn == null)
        {
            conn = new SQLiteConnection("Data Source=" + DB.Source + ";Version=3;");
        }

        // A failed open is swallowed and the connection stays closed, so the caller's command then
        // runs against a closed connection.
        if (conn.State == System.Data.ConnectionState.Closed)
        {
            try
            {
                conn.Open();
            }
            catch (Exception)
            {
                return;
            }   
        }
        else if (conn.State == System.Data.ConnectionState.Broken)
        {
            // A broken connection is reopened without a catch, so a failure here propagates to the
            // caller.
            conn.Close();
            conn.Open();
        }
    }

    /// <summary>
    /// 执行会返回一行或几行的sql语句，如SELECT语句
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public static SQLiteDataReader ExecuteQuery(String sql)
    {
        // Forwards with an empty parameter array so both entry points share the synchronized
        // overload.
        return DB.ExecuteQuery(sql, new SQLiteParameter[0]);
    }

    /// <summary>
    /// 执行带参数的查询语句
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="parameters">参数</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private static SQLiteDataReader ExecuteQuery(String sql, params SQLiteParameter[] parameters)
    {
        DB.Conn();

        // The reader is returned still open. The callers in this class hold it in a using block,
        // so it is closed once they finish reading.
        SQLiteCommand command = new SQLiteCommand(sql, conn);
        command.Parameters.AddRange(parameters);
        return command.ExecuteReader();
    }

    /// <summary>
    /// 执行不会返回行的sql语句，如insert，update，delete等等
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public static int ExecuteNonQuery(String sql)
    {
        return DB.ExecuteNonQuery(sql, new SQLiteParameter[0]);
    }

    /// <summary>
    /// 执行带参数的不返回行的sql语句
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="parameters">参数</param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private static int ExecuteNonQuery(String sql, params SQLiteParameter[] parameters)
    {
        DB.Conn();
        int i = 0;
        try
        {
            System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(sql, conn);
            command.Parameters.AddRange(parameters);
            i = command.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            // On failure the SQL goes to the console, a warning box is shown, and the SQL is
            // logged Base64-encoded. Then 0 is returned, so callers cannot tell an error from zero
            // affected rows.
            System.Console.WriteLine("-------sql-------:" + sql);
            //读取SQL出错
            System.Windows.Forms.MessageBox.Show("执行SQL错误，原因未知，请重启程序或联系技术人员", "警告");
            byte[] Sql = System.Text.Encoding.Default.GetBytes(sql);
            Fun.SystemLog("执行SQL", "执行SQL错误，原因未知," + Convert.ToBase64String(Sql), e.ToString());
        }
        return i;
    }

    /// <summary>
    /// 获取数据库配置
    /// </summary>
    /// <returns></returns>
    public static String GetConfig(String name, bool is_default = false)
    {
        // The table name comes only from the flag, while the name is bound as a parameter. A null
        // name is matched as an empty string.
        string sql = "SELECT * FROM " + (is_default ? "config_default" : "config") + " WHERE name = @name";

        using SQLiteDataReader sqliteDataReader = DB.ExecuteQuery(sql, new SQLiteParameter("@name", name ?? ""));

        if (sqliteDataReader == null)
        {
            return null;
        }
        // No matching row gives null rather than an empty string.
        if (!sqliteDataReader.Read())
        {
            return null;
        }
        return sqliteDataReader["value"].ToString();
    }

    /// <summary>
    /// 更改数据库配置
    /// </summary>
    /// <returns></returns>
    public static bool EditConfig(String name, String data)
    {
        String sql = "UPDATE config SET value = @value WHERE name = @name";

        int i = DB.ExecuteNonQuery(sql, new SQLiteParameter("@value", data ?? ""), new SQLiteParameter("@name", name ?? ""));

        // True only when at least one row changed, so an unknown name or a failed statement both
        // give false.
        return i != 0;
    }

    /// <summary>
    /// 恢复默认设置
    /// </summary>
    /// <returns></returns>
    public static String RestoreDefaults(String name)
    {
        // If no default row exists, data is null and EditConfig stores "" through its null
        // coalescing. The value is then read back from config, so the result shows what was
        // actually stored.
        string data = GetConfig(name, true);

        EditConfig(name, data);

        return GetConfig(name);
    }


    /// <summary>
    /// 获取表数据
    /// </summary>
    /// <param name="tableName">表名</param>
    /// <param name="field">字段名</param>
    /// <param name="Where">条件语句</param>
    /// <returns></returns>
    public static String Select(String tableName, String field, String Where)
    {
        // Page 1 with size 99999 and isManual false returns the bare JSON array. Where is appended
        // directly, so it must start with a space, as the output of DB.Where does.
        return DB.Select(tableName, field, Where, 1, 99999, false);
    }

    /// <summary>
    /// 获取表数据
    /// </summary>
    /// <param name="tableName">表名</param>
    /// <returns></returns>
    public static String Select(String tableName)
    {
        return DB.Select(tableName, "*", null, 1, 99999, false);
    }
    
    /// <summary>
    /// 获取表数据
    /// </summary>
    /// <param name="tableName">表名</param>
    /// <param name="field">字段名</param>
    /// <param name="Where">条件语句</param>
    /// <param name="page">第几页</param>
    /// <param name="size">分页大小</param>
    /// <param name="isManual">是否返回文本</param>
    /// <param name="is_as"></param>
    /// <returns></returns>
    public static String Select(String tableName, String field = "*", String Where = null, int page = 1, int size = 30, bool isManual = true, string is_as = null)
    {
        // Splitting on commas without trimming keeps spaces, so "id, name" yields the key " name".
        // The keys are matched to columns by position.
        string[] fields = Regex.Split(field == "*" ? DB.TableInfo(tableName) : field, ",", RegexOptions.IgnoreCase);

        int count = DB.Count(tableName, Where, is_as);

        // For example, count 45 and size 30 give total 2.
        int total = (int)Math.Ceiling((double)count / size);

        // The upper clamp comes first, so page 5 with total 2 becomes 2. When count is 0, total is
        // 0 and the lower clamp then lifts page from 0 to 1, keeping the offset at 0.
        page = page >= total ? total : page;

        page = page <= 1 ? 1 : page;

        // SQLite's LIMIT offset,count form; page 2 with size 30 gives LIMIT 30,30.
        string sql = "SELECT " + field + " FROM " + tableName + Where + " LIMIT " + (page - 1) * size + "," + size;

        using SQLiteDataReader sqliteDataReader = DB.ExecuteQuery(sql);

        if (sqliteDataReader == null)
        {
            return "{}";
        }

        ArrayList list = new ArrayList();

        while (sqliteDataReader.Read())
        {
            Hashtable row = new Hashtable();

            for (int i = 0; i < fields.Length; i++)
            {
                // The column is read by index i, so the field list must follow the column order of
                // the SELECT.
                row.Add(fields[i], sqliteDataReader[i]);
            }

            list.Add(row);
        }
        string data = JsonConvert.SerializeObject(list);

        // With isManual, the array is wrapped with the clamped page, total and count. Otherwise
        // only the array is returned.
        return isManual ? "{\"data\":" + data + ",\"page\":" + page + ",\"total\":" + total + ",\"count\":" + count + "}" : data;
    }

    /// <summary>
    /// 获取表信息
    /// </summary>
    /// <param name="tableName">表名</param>
    /// <returns></returns>
    public static string TableInfo(string tableName)
    {
        string sql = "PRAGMA table_info('" + tableName + "') ";

        using SQLiteDataReader sqliteDataReader = DB.ExecuteQuery(sql);

        string fields = "";

        while (sqliteDataReader.Read())
        {
            fields = fields + sqliteDataReader["name"] + ",";
        }

        return fields.TrimEnd(',');
    }

    /// <summary>
    /// 计算表行数
    /// </summary>
    /// <param name="tableName">表名</param>
    /// <param name="Where">条件语句</param>
    /// <param name="is_as">别名</param>
    /// <returns></returns>
    public static int Count(string tableName, string Where = null, string is_as = null)
    {
        // COUNT of a column skips NULLs. The count uses id unless is_as names another column.
        string field = "id";

        if (is_as != null)
        {
            field = is_as;
        }

        string sql = "SELECT COUNT(" + field + ") as count FROM " + tableName + Where;

        using SQLiteDataReader sqliteDataReader = DB.ExecuteQuery(sql);

        if (sqliteDataReader == null)
        {
            return 0;
        }

        // An aggregate with no GROUP BY always yields exactly one row, so Read is not checked.
        sqliteDataReader.Read();

        int count = Convert.ToInt32(sqliteDataReader["count"]);

        return count;
    }

    /// <summary>
    /// 拼接条件语句
    /// </summary>
    /// <param name="field">参数集合</param>
    /// <param name="data">具体数据集合</param>
    /// <param name="is_deleted">是否过滤is_delete</param>
    /// <returns></returns>
    public static string Where(Hashtable field, Hashtable data, bool is_deleted = true)
    {
        // Each key of field names an operator ("like", "equal", "in", "between") and its value
        // lists comma-separated columns. Only columns present in data contribute, and other keys
        // are ignored. Every fragment ends in " AND ".
        string Where = " WHERE ";
        
        ICollection key = field.Keys;

        foreach (string k in key)
        {
            string[] fields = Regex.Split(field[k].ToString(), ",", RegexOptions.IgnoreCase);
            for (int i = 0; i < fields.Length; i++)
            {
                switch (k)
                {
                    case "like":
                        if (data.ContainsKey(fields[i]))
                        {
                            // Single quotes are doubled, so O'Neil becomes name LIKE '%O''Neil%'.
                            Where = Where + fields[i] + " LIKE '%" + Convert.ToString(data[fields[i]]).Replace("'", "''") + "%' AND ";
                        }
                        break;
                    case "equal":
                        if (data.ContainsKey(fields[i]))
                        {
                            Where = Where + fields[i] + " = '" + Convert.ToString(data[fields[i]]).Replace("'", "''") + "' AND ";
                        }
                        break;
                    case "in":
                        if (data.ContainsKey(fields[i]))
                        {
                            // The value is inserted as written and is expected to be a list such
                            // as 1,2,3.
                            Where = Where + fields[i] + " IN (" + data[fields[i]] + ") AND ";
                        }
                        break;
                    case "between":
                        if (data.ContainsKey(fields[i]))
                        {
                            Where = Where + fields[i] + " BETWEEN '" + data[fields[i]] + "' AND ";
                        }
                        break;
                }
            }

        }

        // With is_deleted, "is_deleted = 0" closes the trailing AND. Otherwise the last four
        // characters "AND " are cut, leaving a trailing space.
        Where = is_deleted ? Where + "is_deleted = 0" : Where.Remove(Where.Length - 4);

        // With no fragments and no is_deleted filter, " WHERE " minus four characters leaves "
        // WH", which is mapped to null so callers append nothing.
        if (Where == " WH")
        {
            return null;
        }

        return Where;
    }

    /// <summary>
    /// 增加表数据
    /// </summary>
    /// <param name="tableName">表名</param>
    /// <param name="attributes">键值对。array("column_name","value")</param>
    /// <returns mixing>boolean</returns>
    public static bool Insert(String tableName, Hashtable attributes)
    {
        String sql = "INSERT INTO " + tableName;

        ICollection key = attributes.Keys;

        String fields = " (";

        String data = " VALUES (";

        List<SQLiteParameter> parameters = new List<SQLiteParameter>();

        foreach (string k in key)
        {
            // Columns and parameters are added in the same pass, so they stay aligned whatever
            // order the Hashtable yields.
            string name = "@v" + parameters.Count;
            fields = fields + Column(k) + ",";
            data = data + name + ",";
            parameters.Add(new SQLiteParameter(name, Convert.ToString(attributes[k])));
        }

        // For {name: "a"} this builds INSERT INTO t ("name",'create_at') VALUES (@v0,'<local
        // time>'). The time is written as a literal in yyyy-MM-dd HH:mm:ss.
        sql = sql + fields + "'create_at')" + data + "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";

        int i = DB.ExecuteNonQuery(sql, parameters.ToArray());

        return i != 0;
    }

    /// <summary>
    /// 修改表数据
    /// </summary>
    /// <param name="field">主键名</param>
    /// <param name="tableName">表名</param>
    /// <param name="attributes">键值对</param>
    /// <param name="In">IN</param>
    /// <param name="Where">WHERE</param>
    /// <returns></returns>
    public static bool Edit(String tableName, String field, Hashtable attributes, String In = null, String Where = null)
    {
        String sql = "UPDATE " + tableName + " SET ";

        ICollection key = attributes.Keys;

        List<SQLiteParameter> parameters = new List<SQLiteParameter>();

        foreach (string k in key)
        {
            // The key column is excluded from SET and is used only to pick the rows.
            if (k != field)
            {
                string name = "@v" + parameters.Count;
                sql = sql + Column(k) + "=" + name + ",";
                parameters.Add(new SQLiteParameter(name, Convert.ToString(attributes[k])));
            }
        }
        // A given Where is appended verbatim, including its leading WHERE. Otherwise In gives
        // field IN (...). Failing both, the row is matched by field = @key.
        if (Where == null)
        {
            sql = sql.TrimEnd(',') + " WHERE " + field;

            if (In == null)
            {
                sql += " = @key";
                // A missing key in the Hashtable yields null, which Convert.ToString turns into
                // "".
                parameters.Add(new SQLiteParameter("@key", Convert.ToString(attributes[field])));
            }
            else
            {
                sql += " IN (" + In + ")";
            }
        }
        else
        {
            sql = sql.TrimEnd(',') + Where;
        }
        int i = DB.ExecuteNonQuery(sql, parameters.ToArray());

        return i != 0;
    }

    /// <summary>
    /// 批量删除表数据
    /// </summary>
    /// <param name="tableName">表名</param>
    /// <param name="id">编号</param>
    /// <returns mixing>boolean</returns>
    public static bool Delete(String tableName, String id)
    {
        List<SQLiteParameter> parameters = new List<SQLiteParameter>();

        foreach (string value in id.Split(','))
        {
            // "1, 2,3" becomes @v0, @v1 and @v2 with the values trimmed, giving id IN
            // (@v0,@v1,@v2).
            parameters.Add(new SQLiteParameter("@v" + parameters.Count, value.Trim()));
        }

        String sql = "DELETE FROM " + tableName + " WHERE  id IN (" + String.Join(",", parameters.Select(p => p.ParameterName)) + ")";

        int i = DB.ExecuteNonQuery(sql, parameters.ToArray());

        return i != 0;
    }

    /// <summary>
    /// 字段名，作为标识符引用
    /// </summary>
    private static string Column(string name)
    {
        // The name is wrapped in double quotes with inner quotes doubled, so a"b becomes "a""b".
        return "\"" + name.Replace("\"", "\"\"") + "\"";
    }

}
