// Stands in for the project platform: the web service cysarex uploads people, attendance records,
// departments and pictures to, and fetches from it the people registered on other machines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class Project
    {
        public string Id;
        public List<string> Codes = new List<string>();   // machine codes registered; empty: any is accepted
        public Dictionary<string, JObject> People = new Dictionary<string, JObject>();   // by idcard_sha1
        public List<JObject> Attendance = new List<JObject>();
        public List<JObject> Departments = new List<JObject>();
        public Dictionary<string, HashSet<int>> Had = new Dictionary<string, HashSet<int>>();   // code -> person ids
        public bool Accepts(string code) => Codes.Count == 0 || Codes.Contains(code);
        public void MarkHad(string code, int id)
        {
            if (!Had.TryGetValue(code, out var set)) Had[code] = set = new HashSet<int>();
            set.Add(id);
        }
    }

    public class Platform : IDisposable
    {
        static readonly string[] Pictures = { "id_card_pic", "id_card_pic_positive", "id_card_pic_negative", "photo" };
        static readonly string[] Fields = { "name", "sex", "nation", "birthday", "address", "idcard", "idcard_sha1", "cert_org",
            "validity_period", "id_card_pic", "id_card_pic_positive", "id_card_pic_negative", "photo", "phone", "status",
            "is_deleted", "department", "position", "card_no" };

        public readonly object Sync = new object();
        public readonly int Port;
        public readonly Dictionary<string, Project> Projects = new Dictionary<string, Project>();
        public readonly Dictionary<int, byte[]> Images = new Dictionary<int, byte[]>();   // n -> bytes of /images/n.jpg
        public readonly List<string> Requests = new List<string>();                       // "METHOD /path" handled
        int nextId = 1;
        HttpListener listener;

        public Platform(int port, string seedPath)
        {
            Port = port;
            if (seedPath == null) return;
            foreach (JObject p in JObject.Parse(File.ReadAllText(seedPath, Encoding.UTF8))["projects"] ?? new JArray())
            {
                var project = new Project { Id = (string)p["id"] };
                project.Codes.AddRange((p["codes"] ?? new JArray()).Select(c => (string)c));
                foreach (JObject seed in p["people"] ?? new JArray())
                {
                    var person = (JObject)seed.DeepClone();
                    foreach (var f in Pictures)
                        if (person[f]?.Type == JTokenType.String && File.Exists((string)person[f]))
                            person[f] = StoreImage(File.ReadAllBytes((string)person[f]), "127.0.0.1:" + port);
                    if (string.IsNullOrEmpty((string)person["idcard_sha1"]))
                        using (var sha = SHA1.Create())
                            person["idcard_sha1"] = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes((string)person["idcard"] ?? "")).Select(b => b.ToString("x2")));
                    person["id"] = nextId++;
                    project.People[(string)person["idcard_sha1"]] = person;
                }
                Projects[project.Id] = project;
            }
        }

        public int ImageCount { get { lock (Sync) return Images.Count; } }
        public List<JObject> PeopleOf(string projectId) { lock (Sync) return Projects[projectId].People.Values.OrderBy(p => (int)p["id"]).ToList(); }
        public List<JObject> AttendanceOf(string projectId) { lock (Sync) return Projects[projectId].Attendance.ToList(); }
        public List<JObject> DepartmentsOf(string projectId) { lock (Sync) return Projects[projectId].Departments.ToList(); }

        public Platform Start()
        {
            listener = Http.Serve("http://+:" + Port + "/", Handle);
            Console.WriteLine("platform listening on port " + Port);
            return this;
        }

        public void Stop() { try { listener?.Close(); } catch { } }
        public void Dispose() => Stop();

        string StoreImage(byte[] bytes, string authority)
        {
            lock (Sync)
            {
                Images[Images.Count + 1] = bytes;
                return "http://" + authority + "/images/" + Images.Count + ".jpg";
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath.TrimEnd('/'), type = "application/json; charset=utf-8";
            byte[] image = null;
            JObject answer;
            try
            {
                lock (Sync) Requests.Add(req.HttpMethod + " " + path);
                if (req.HttpMethod == "GET" && path.StartsWith("/images/"))
                {
                    int.TryParse(Path.GetFileNameWithoutExtension(path), out int n);
                    lock (Sync) Images.TryGetValue(n, out image);
                    answer = image == null ? Reply(404, "图片不存在") : null;
                }
                else if (req.HttpMethod == "GET") answer = new JObject { ["code"] = 1 };
                else using (var r = new StreamReader(req.InputStream, Encoding.UTF8))
                    answer = Answer(path, Form(r.ReadToEnd()), req.Url.Authority) ?? Reply(404, "接口不存在");
            }
            catch (Exception e) { answer = Reply(500, e.Message); }
            int status = answer != null && (int)answer["code"] >= 404 ? (int)answer["code"] : 200;
            string json = answer?.ToString(Formatting.None);
            Console.WriteLine("platform " + req.HttpMethod + " " + path + " -> " + status + " " +
                (image != null ? image.Length + " bytes" : json.Length > 160 ? json.Substring(0, 160) + "..." : json));
            try
            {
                byte[] body = image ?? Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = image != null ? "image/jpeg" : type;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        // Splits a form body. "info" is raw JSON that may hold '&' and '=': it runs from the start up to the last "&code=".
        static Dictionary<string, string> Form(string text)
        {
            var form = new Dictionary<string, string>();
            if (text.StartsWith("info="))
            {
                int end = text.LastIndexOf("&code=", StringComparison.Ordinal);
                string info = end < 0 ? text.Substring(5) : text.Substring(5, end - 5);
                form["info"] = "{[".IndexOf(info.TrimStart().FirstOrDefault()) >= 0 ? info : Uri.UnescapeDataString(info);
                text = end < 0 ? "" : text.Substring(end + 1);
            }
            return Http.Form(text, form);
        }

        static JObject Reply(int code, string msg, JToken data = null)
        {
            var o = new JObject { ["code"] = code, ["msg"] = msg };
            if (data != null) o["data"] = data;
            return o;
        }

        static T Json<T>(string s) where T : JToken { try { return JToken.Parse(s ?? "") as T; } catch { return null; } }

        JObject Answer(string path, Dictionary<string, string> form, string authority)
        {
            string V(string k) => form.TryGetValue(k, out var v) ? v : "";
            string code = V("code");
            Project project;
            if (path == "/api/client/upload_image")
            {
                byte[] bytes;
                try { bytes = Convert.FromBase64String(V("image")); } catch (FormatException) { return Reply(2, "图片不是有效的Base64"); }
                return bytes.Length == 0 ? Reply(2, "图片为空") : Reply(1, "上传成功", StoreImage(bytes, authority));
            }
            lock (Sync)
                switch (path)
                {
                    case "/api/client/upload_personnel":
                        var info = Json<JObject>(V("info"));
                        string sha1 = (string)info?["idcard_sha1"];
                        if (string.IsNullOrEmpty(sha1)) return Reply(2, "人员信息格式错误");
                        if (!Projects.TryGetValue((string)info["project_id"] ?? "", out project)) return Reply(2, "项目不存在");
                        if (!project.Accepts(code)) return Reply(3, "设备未在该项目登记");
                        int id = project.People.TryGetValue(sha1, out var old) ? (int)old["id"] : nextId++;
                        info["id"] = id;
                        project.People[sha1] = info;
                        project.MarkHad(code, id);
                        return Reply(1, "上传成功", id);

                    case "/api/client/upload_attendance":
                        var records = Json<JArray>(V("info"));
                        if (records == null || records.Any(r => !(r is JObject))) return Reply(2, "考勤记录格式错误");
                        var targets = new List<Project>();
                        foreach (var r in records)
                        {
                            if (!Projects.TryGetValue((string)r["project_id"] ?? "", out project)) return Reply(2, "项目不存在");
                            if (!project.Accepts(code)) return Reply(3, "设备未在该项目登记");
                            targets.Add(project);
                        }
                        for (int i = 0; i < records.Count; i++) targets[i].Attendance.Add((JObject)records[i]);
                        return Reply(1, "上传成功", records.Count);

                    case "/api/client/upload_department_info":
                        var list = Json<JArray>(V("info"));
                        if (list == null || list.Any(r => !(r is JObject))) return Reply(2, "班组信息格式错误");
                        if (!Projects.TryGetValue(V("project_id"), out project)) return Reply(2, "项目不存在");
                        if (!project.Accepts(code)) return Reply(3, "设备未在该项目登记");
                        project.Departments = list.Cast<JObject>().ToList();
                        return Reply(1, "上传成功", list.Count);

                    case "/api/client/obtain_personnel":
                        if (!Projects.TryGetValue(V("project_id"), out project)) return Reply(2, "项目不存在");
                        if (!project.Accepts(code)) return Reply(3, "设备未在该项目登记");
                        project.Had.TryGetValue(code, out var had);
                        var data = new JArray();
                        foreach (var p in project.People.Values.Where(p => had == null || !had.Contains((int)p["id"])).OrderBy(p => (int)p["id"]))
                        {
                            var o = new JObject { ["id"] = p["id"] };
                            foreach (var f in Fields)
                                o[f] = p[f] == null || p[f].Type == JTokenType.Null || p[f].ToString() == ""
                                    ? (f == "status" ? 1 : f == "is_deleted" ? 0 : (JToken)"") : p[f].DeepClone();
                            data.Add(o);
                        }
                        foreach (var o in data) project.MarkHad(code, (int)o["id"]);
                        return data.Count == 0 ? Reply(0, "没有新的人员") : new JObject { ["code"] = 1, ["data"] = data };
                }
            return null;
        }
    }
}
