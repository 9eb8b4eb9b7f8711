/*
 * Shared helpers: reply builders that wrap a message or raw JSON with a code, and JSON parsing
 * into Hashtable or JArray shapes. Others log to the system_log table and the console, call the
 * platform over HTTP, look up the local network, hash, parse query strings, and keep photo files
 * under the Photo folder of the program directory. The HTTP, download and face helpers catch their
 * own errors and return null, empty strings or false instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace cysarex.Service
{
    /// <summary>
    /// 公共方法
    /// </summary>
    static class Fun
    {
        /// <summary>
        /// 返回对象 {code, msg}
        /// </summary>
        public static JObject Return(string msg, int code)
        {
            // Every reply object has just these two keys; callers use code 1 for success and 0 for
            // failure.
            return new JObject { { "code", code }, { "msg", msg } };
        }

        /// <summary>
        /// 返回文本 {code, msg}
        /// </summary>
        public static string re_str(string msg, int code = 1)
        {
            return JsonConvert.SerializeObject(Return(msg, code));
        }

        /// <summary>
        /// 返回文本 {code, data}，data 为 json
        /// </summary>
        public static string re_json(string json, int code = 1)
        {
            // json is spliced in unescaped, so it must already be valid JSON; re_json("[1]") gives
            // {"code":1,"data":[1]}.
            return "{\"code\":" + code + ",\"data\":" + json + "}";
        }

        /// <summary>
        /// 解析json：对象为 Hashtable，数组为 JArray，isArray 时为 ArrayList
        /// </summary>
        public static dynamic Json(string data, bool isArray = false)
        {
            JToken token = JToken.Parse(data);
            // With isArray, each element is unwrapped by Value, so [1,"a"] becomes an ArrayList
            // holding 1 and "a".
            if (isArray)
                return new ArrayList(token.Select(Value).ToArray());
            if (!(token is JObject))
                return token;
            Hashtable table = new Hashtable();
            // Only primitive values are unwrapped to .NET objects; nested objects and arrays stay
            // JTokens in the table.
            foreach (JProperty property in ((JObject)token).Properties())
                table[property.Name] = Value(property.Value);
            return table;
        }

        private static object Value(JToken token)
        {
            // Unwraps a JValue to its .NET value, such as long, double, string, bool or null; any
            // other token is returned as it is.
            return token is JValue ? ((JValue)token).Value : token;
        }

        public static JObject JsonO(string data)
        {
            return JObject.Parse(data);
        }

        public static JArray JsonA(string data)
        {
            return JArray.Parse(data);
        }

        /// <summary>
        /// 系统日志
        /// </summary>
        public static void SystemLog(string title, string content, string detail = null)
        {
            // Writes the database row first, then echoes it to the console; a null detail is left
            // off the console line.
            DB.Insert("system_log", new Hashtable { { "title", title }, { "content", content }, { "detail", detail } });
            Console.WriteLine("[" + title + "] " + content + (detail == null ? "" : " " + detail));
        }

        /// <summary>
        /// 发送请求，返回json对象，失败返回null
        /// </summary>
        public static JObject Request(string method, string url, string data, string contentType = "application/x-www-form-urlencoded")
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                // The same 10-second limit applies to connecting and to reading or writing the
                // streams.
                request.Timeout = request.ReadWriteTimeout = 10000;
                if (method != "GET")
                {
                    byte[] body = Encoding.UTF8.GetBytes(data ?? "");
                    // An empty contentType falls back to form encoding, the same as the default.
                    request.ContentType = contentType == "" ? "application/x-www-form-urlencoded" : contentType;
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return JObject.Parse(reader.ReadToEnd());
            }
            catch (Exception e)
            {
                Console.WriteLine("请求失败 " + url + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// 地址是否可以访问
        /// </summary>
        public static bool IsVisit(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 3000;
                request.GetResponse().Close();
                return true;
            }
            catch (WebException e)
            {
                // A WebException that carries a response means the server answered, even with an
                // error status such as 404, so it counts as reachable. Timeouts and refused
                // connections carry no response and give false.
                return e.Response != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool Ping(string ip)
        {
            try
            {
                // Waits up to one second for the echo reply; an unknown host or a network error
                // gives false.
                return new Ping().Send(ip, 1000).Status == IPStatus.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 本机网卡（第一块已启用的非回环网卡）的IPv4地址
        /// </summary>
        private static UnicastIPAddressInformation LocalAddress()
        {
            // Takes the first IPv4 address of the first up, non-loopback adapter in enumeration
            // order, or null when there is none.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
        }

        public static string GetLocalIP()
        {
            UnicastIPAddressInformation local = LocalAddress();
            return local == null ? null : local.Address.ToString();
        }

        /// <summary>
        /// 本机网段内所有主机地址
        /// </summary>
        public static JArray GetLANIP(bool asObject)
        {
            JArray list = new JArray();
            UnicastIPAddressInformation local = LocalAddress();
            if (local == null)
                return list;
            uint address = ToUInt(local.Address), mask = ToUInt(local.IPv4Mask);
            uint network = address & mask, broadcast = network | ~mask;
            for (uint i = network + 1; i < broadcast; i++)
            {
                // On a little-endian machine BitConverter gives the lowest byte first, so the
                // bytes are reversed back to dotted order.
                byte[] bytes = BitConverter.GetBytes(i);
                Array.Reverse(bytes);
                string ip = new IPAddress(bytes).ToString();
                list.Add(asObject ? (JToken)new JObject { { "ip", ip } } : ip);
            }
            return list;
        }

        private static uint ToUInt(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }

        public static string GetTimeStampTen()
        {
            return DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
        }

        public static string MD5Encrypt32(string text)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// 机器码：第一块非回环网卡物理地址的MD5（大写）
        /// </summary>
        public static string GeneratingMachineCode()
        {
            // Takes the first non-loopback adapter in enumeration order, whether it is up or not;
            // First throws when there is none.
            NetworkInterface card = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return MD5Encrypt32(card.GetPhysicalAddress().ToString()).ToUpper();
        }

        public static void AddArrayToObject(ref JObject obj, string key, string value)
        {
            // Locking obj lets threads add to the same object. The array for key is created on
            // first use, and later values are appended to it.
            lock (obj)
            {
                if (!obj.ContainsKey(key))
                    obj.Add(key, new JArray());
                ((JArray)obj[key]).Add(value);
            }
        }

        public static string UrlEncode(string text)
        {
            return Uri.EscapeDataString(text);
        }

        /// <summary>
        /// a=1&amp;b=2 转为json对象
        /// </summary>
        public static JObject ParamsToJson(string data)
        {
            JObject json = new JObject();
            foreach (string pair in data.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = pair.IndexOf('=');
                // Keys and values are URL-decoded, a pair without = gets an empty value, and a
                // repeated key keeps its last value. "mac=AA%3A01&x" gives {"mac":"AA:01","x":""}.
                json[WebUtility.UrlDecode(i < 0 ? pair : pair.Substring(0, i))] = i < 0 ? "" : WebUtility.UrlDecode(pair.Substring(i + 1));
            }
            return json;
        }

        public static string ImgToBase64String(string path)
        {
            return File.Exists(path) ? Convert.ToBase64String(File.ReadAllBytes(path)) : "";
        }

        /// <summary>
        /// 保存图片到 Photo\savePath，返回文件名
        /// </summary>
        public static string Base64StringToImg(string base64, string savePath)
        {
            // savePath is appended as is, so it needs a trailing backslash to name a folder.
            string dir = Program.PATH + "Photo\\" + savePath;
            Directory.CreateDirectory(dir);
            // A random GUID in N form gives a 32-hex-digit name, so each save gets a new file
            // name.
            string name = Guid.NewGuid().ToString("N") + ".jpg";
            File.WriteAllBytes(dir + name, Convert.FromBase64String(base64));
            return name;
        }

        public static string GetFtpBase64String(string path)
        {
            try
            {
                using (WebClient client = new WebClient())
                    return Convert.ToBase64String(client.DownloadData(path));
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 截取人脸保存到 savePath，未识别出人脸返回null
        /// </summary>
        public static string GetImageFace(string imgFile, string savePath)
        {
            if (!File.Exists(imgFile))
                return null;
            try
            {
                using (Stream stream = File.OpenRead(imgFile))
                using (Image image = Image.FromStream(stream))
                using (Bitmap picture = new Bitmap(image))
                {
                    Rectangle? face = FaceDetector.Detect(picture);
                    if (face == null)
                        return null;
                    // Clone cuts out the detected rectangle in the source pixel format. Any
                    // failure here or while loading, such as a non-image file, returns null.
                    using (Bitmap crop = picture.Clone(face.Value, picture.PixelFormat))
                    using (Stream output = File.Create(savePath))
                        crop.Save(output, ImageFormat.Jpeg);
                    return savePath;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 上传图片到平台，返回图片地址
        /// </summary>
        public static string UploadImage(JToken path)
        {
            if (path == null || path.ToString() == "")
                return "";
            // path is relative to the Photo folder. The file is sent Base64 and URL-encoded as the
            // form field image, and a missing file sends an empty image.
            JObject result = Request("POST", Program.Url + "/api/client/upload_image", "image=" + UrlEncode(ImgToBase64String(Program.PATH + "Photo\\" + path)));
            // Only a reply with code 1 gives the platform's data value; a null reply or any other
            // code gives an empty string.
            if (result == null || Convert.ToInt32(result["code"]) != 1)
                return "";
            return result["data"].ToString();
        }

        /// <summary>
        /// 下载图片到 Photo\dir，返回相对路径
        /// </summary>
        public static string DownloadImage(string url, string dir)
        {
            if (url == "")
                return "";
            try
            {
                // The file keeps the last name in the URL path, so a URL ending in /b.jpg with dir
                // face\ is saved and returned as face\b.jpg.
                string name = Path.GetFileName(new Uri(url).LocalPath);
                Directory.CreateDirectory(Program.PATH + "Photo\\" + dir);
                using (WebClient client = new WebClient())
                    client.DownloadFile(url, Program.PATH + "Photo\\" + dir + name);
                return dir + name;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 结束监听该端口的程序
        /// </summary>
        public static void KillPortProgram(int port)
        {
            // Runs fuser to kill whatever holds the TCP port, and waits for it to exit.
            Process.Start("fuser", "-k " + port + "/tcp").WaitForExit();
        }
    }
}
