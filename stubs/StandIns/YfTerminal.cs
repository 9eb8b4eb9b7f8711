// Stands in for a Yf face-recognition terminal: the HTTP interface (port 8090 on the real device)
// cysarex uses to configure it and to load people and their face pictures into it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class YfTerminal : IDisposable
    {
        public class Face { public string PersonId; public byte[] Image; }

        public const string Password = "12345678";
        static readonly string[] Known = { "/getDeviceKey", "/setConfig", "/setDeviceHeartBeat", "/setIdentifyCallBack",
            "/device/reset", "/person/create", "/person/update", "/person/delete", "/face/create", "/face/update" };
        public readonly object Sync = new object();
        public readonly string Host;
        public readonly int Port;
        public readonly string Key;
        public JObject Config = new JObject();
        public string HeartBeatUrl, CallbackUrl;
        public readonly Dictionary<string, JObject> People = new Dictionary<string, JObject>();
        public readonly Dictionary<string, Face> Faces = new Dictionary<string, Face>();   // by faceId
        public readonly List<string> Requests = new List<string>();                        // paths handled
        HttpListener listener;

        public YfTerminal(string host, int port, string key) { Host = host; Port = port; Key = key; }

        public YfTerminal Start()
        {
            listener = Http.Serve("http://" + Host + ":" + Port + "/", Handle);
            Console.WriteLine("yf terminal listening on " + Host + ":" + Port);
            return this;
        }

        public void Stop() { try { listener?.Close(); } catch { } }
        public void Dispose() => Stop();

        void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            JObject answer;
            try
            {
                string text;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                var form = Http.Form(text, new Dictionary<string, string>());
                lock (Sync) { Requests.Add(path); answer = Answer(path, form); }
            }
            catch (Exception e) { answer = Reply(false, e.Message); }
            string json = answer.ToString(Formatting.None);
            Console.WriteLine("yf " + ctx.Request.HttpMethod + " " + path + " -> " + (json.Length > 200 ? json.Substring(0, 200) : json));
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        static JObject Reply(bool success, string msg, JToken data = null) =>
            new JObject { ["success"] = success, ["msg"] = msg, ["data"] = data ?? "" };

        static JObject Json(string s) { try { return JToken.Parse(s ?? "") as JObject; } catch { return null; } }

        static byte[] Base64(string s) { try { var b = Convert.FromBase64String(s ?? ""); return b.Length > 0 ? b : null; } catch { return null; } }

        JObject Answer(string path, Dictionary<string, string> form)
        {
            string V(string k) => form.TryGetValue(k, out var v) ? v : null;
            if (!Known.Contains(path)) return Reply(false, "接口不存在");
            if (path == "/getDeviceKey") return Reply(true, "成功", Key);
            if (V("pass") != Password) return Reply(false, "密码错误");
            switch (path)
            {
                case "/setConfig":
                    var config = Json(V("config"));
                    if (config == null) return Reply(false, "参数config格式错误");
                    Config.Merge(config);
                    return Reply(true, "设置成功", Config.DeepClone());
                case "/setDeviceHeartBeat":
                    HeartBeatUrl = V("url");
                    return Reply(true, "设置成功", HeartBeatUrl);
                case "/setIdentifyCallBack":
                    CallbackUrl = V("callbackUrl");
                    return Reply(true, "设置成功", CallbackUrl);
                case "/device/reset":
                    People.Clear();
                    Faces.Clear();
                    return Reply(true, "重置成功");
                case "/person/create":
                case "/person/update":
                    var person = Json(V("person"));
                    string id = (string)person?["id"];
                    if (string.IsNullOrEmpty(id)) return Reply(false, "参数person格式错误");
                    if (path == "/person/create" && People.ContainsKey(id)) return Reply(false, "人员ID已存在，请调用删除或者更新接口");
                    if (path == "/person/update" && !People.ContainsKey(id)) return Reply(false, "人员ID不存在");
                    People[id] = person;
                    return Reply(true, path == "/person/create" ? "添加成功" : "更新成功", person.DeepClone());
                case "/person/delete":
                    string pid = V("id") ?? "";
                    if (!People.Remove(pid)) return Reply(false, "人员ID不存在");
                    foreach (var f in Faces.Where(f => f.Value.PersonId == pid).Select(f => f.Key).ToList()) Faces.Remove(f);
                    return Reply(true, "删除成功", pid);
                case "/face/create":
                case "/face/update":
                    string personId = V("personId") ?? "", faceId = V("faceId") ?? "";
                    if (faceId == "") return Reply(false, "参数faceId不能为空");
                    if (!People.ContainsKey(personId)) return Reply(false, "人员ID不存在");
                    var bytes = Base64(V("imgBase64"));
                    if (bytes == null) return Reply(false, "照片Base64数据无效");
                    if (path == "/face/create" && Faces.ContainsKey(faceId)) return Reply(false, "照片ID已存在，请调用删除或者更新接口");
                    if (path == "/face/update" && !Faces.ContainsKey(faceId)) return Reply(false, "照片ID不存在");
                    Faces[faceId] = new Face { PersonId = personId, Image = bytes };
                    return Reply(true, path == "/face/create" ? "注册成功" : "更新成功", faceId);
            }
            return Reply(false, "接口不存在");
        }
    }
}
