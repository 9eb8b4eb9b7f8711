using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using cysarex;
using cysarex.Service;
using Newtonsoft.Json.Linq;
using Xunit;

public class FaceRecognitionYfTests : TestBase
{
    private const string Table = "equipment_face_recognition_yf";

    private static JObject Yf(string method, string json = "") => Run("FaceRecognitionYf", method, json);

    /// <summary>
    /// The 8x8 blank bitmap gives a valid JPEG that is used both as a photo and as a snapshot.
    /// </summary>
    private static byte[] Picture()
    {
        using (var bitmap = new Bitmap(8, 8))
        using (var stream = new MemoryStream())
        {
            bitmap.Save(stream, ImageFormat.Jpeg);
            return stream.ToArray();
        }
    }

    private string Photo(string name, byte[] bytes)
    {
        Directory.CreateDirectory(Dir + "Photo");
        File.WriteAllBytes(Dir + "Photo/" + name, bytes);
        return name;
    }

    // The n-th callback of that name the program printed.
    private static JObject Callback(string name, int n = 1, int seconds = 15)
    {
        Func<string[]> lines = () => Output.Split('\n').Where(l => l.StartsWith(name + "(")).ToArray();
        WaitFor(() => lines().Length >= n, seconds, name);
        string line = lines()[n - 1].TrimEnd('\r');
        return JObject.Parse(line.Substring(name.Length + 1, line.Length - name.Length - 2));
    }

    [Fact]
    public void SaveByDeviceKeyGetAndDelete()
    {
        Assert.Equal("设备保存成功", (string)Yf("Save", "{\"device_key\":\"K1\",\"ip\":\"127.0.0.5\",\"type\":1}")["msg"]);
        // Saving K1 again without a type changes the ip but keeps type 1.
        Yf("Save", "{\"device_key\":\"K1\",\"ip\":\"127.0.0.6\"}");
        Yf("Save", "{\"device_key\":\"K2\",\"ip\":\"127.0.0.7\",\"type\":2}");

        JArray list = (JArray)Yf("Get")["data"];
        // K2 is listed before K1.
        Assert.Equal(new[] { "K2", "K1" }, list.Select(r => (string)r["device_key"]));
        Assert.Equal("127.0.0.6", (string)list[1]["ip"]);
        Assert.Equal(1, (int)list[1]["type"]);

        Assert.Equal("删除成功", (string)Yf("Delete", "{\"id\":" + list[1]["id"] + "}")["msg"]);
        Assert.Equal("K2", (string)Rows(Table).Single()["device_key"]);
    }

    [Fact]
    public void PersonCleanAllEmptiesTheTerminalAndReportsOneOffline()
    {
        using (var terminal = new StandIns.YfTerminal("127.0.0.1", 8090, "k22").Start())
        {
            lock (terminal.Sync)
                terminal.People["1"] = new JObject { { "id", "1" } };
            JObject done = Yf("PersonCleanAll", "{\"ip\":\"127.0.0.1\"}");
            Assert.Equal(1, (int)done["code"]);
            Assert.Equal("清空设备数据成功", (string)done["msg"]);
            Assert.Empty(terminal.People);
        }
        // Once the terminal is disposed, an address with no terminal gets code 0 and the
        // device-error message.
        JObject offline = Yf("PersonCleanAll", "{\"ip\":\"127.0.0.9\"}");
        Assert.Equal(0, (int)offline["code"]);
        Assert.Equal("该设备异常，请检查是否在线", (string)offline["msg"]);
    }

    /// <summary>
    /// These libc calls work at the file-descriptor level, so they only resolve where libc is
    /// present.
    /// </summary>
    [DllImport("libc")] private static extern int open(string path, int flags, int mode);
    [DllImport("libc")] private static extern int dup(int fd);
    [DllImport("libc")] private static extern int dup2(int fd, int fd2);
    [DllImport("libc")] private static extern int close(int fd);

    [Fact]
    public void SetUpStartsTheSettingsTool()
    {
        // Program.PATH is the base directory with exactly one trailing slash, and SetUp starts the
        // tool from there.
        Program.PATH = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        // The tool writes to the program's standard output: send that to a file for a while.
        string log = Dir + "stdout.txt";
        // The mode string is read as base 8. saved keeps a copy of descriptor 1 so it can be put
        // back.
        int file = open(log, 0x241, Convert.ToInt32("644", 8)), saved = dup(1);
        // Flushing first sends text already buffered in Console.Out to the real output, not to the
        // file.
        Console.Out.Flush();
        // From here until the finally block, anything written to descriptor 1 goes to stdout.txt.
        dup2(file, 1);
        try
        {
            Assert.Equal("打开迅拓-S02人脸设置插件", (string)Yf("SetUp")["msg"]);
            WaitFor(() => File.ReadAllText(log).Contains("face_tool_yf: settings tool started"), 10, "the settings tool");
        }
        finally
        {
            // Descriptor 1 is restored before both copies are closed, so later output goes to the
            // real standard output again, even if an assert failed.
            dup2(saved, 1);
            close(saved);
            close(file);
        }
    }

    [Fact]
    public void SendPersonCutsFacesCreatesUpdatesAndRemoves()
    {
        using (var terminal = new StandIns.YfTerminal("127.0.0.1", 8090, "k24").Start())
        {
            int a = AddPerson("A", photo: Photo("a.jpg", Picture()));
            // The three bytes in B's photo are not a picture, so no face can be found in it.
            int b = AddPerson("B", photo: Photo("b.jpg", new byte[] { 1, 2, 3 }));
            // C is marked deleted and is already on the terminal, so sending C removes it.
            int c = AddPerson("C", photo: Photo("c.jpg", Picture()), extra: "{\"is_deleted\":1}");
            lock (terminal.Sync)
                terminal.People[c.ToString()] = new JObject { { "id", c.ToString() } };

            Assert.Equal("正在添加。。。", (string)Yf("SendPerson", "{\"personnel_id\":[" + a + "," + b + "," + c + "],\"ip\":[\"127.0.0.1\"]}")["msg"]);
            JObject failed = (JObject)Callback("PersonnelAddedToEquipment")["data"];
            // Yf failures are keyed "all" rather than by terminal ip.
            Assert.Equal(new[] { "all" }, failed.Properties().Select(p => p.Name));
            Assert.Equal("id:" + b + "，姓名:B，失败原因：可见光照片未识别出人脸信息", (string)failed["all"].Single());
            lock (terminal.Sync)
            {
                // After the send the terminal holds only A, with A's name and a face whose image
                // is a JPEG.
                Assert.Equal(new[] { a.ToString() }, terminal.People.Keys);
                Assert.Equal("A", (string)terminal.People[a.ToString()]["name"]);
                StandIns.YfTerminal.Face face = terminal.Faces[a.ToString()];
                Assert.Equal(a.ToString(), face.PersonId);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, face.Image.Take(2));
            }

            // Sending A again while A is on the terminal goes through the update paths for both
            // the person and the face.
            Yf("SendPerson", "{\"personnel_id\":[" + a + "],\"ip\":[\"127.0.0.1\"]}");
            Assert.Equal("人员全部添加成功", (string)Callback("PersonnelAddedToEquipment", 2)["msg"]);
            lock (terminal.Sync)
            {
                Assert.Contains("/person/update", terminal.Requests);
                Assert.Contains("/face/update", terminal.Requests);
            }
        }
    }

    [Fact]
    public void HeartBeatTimerStampsTheStoredTerminal()
    {
        using (new StandIns.YfTerminal("127.0.0.1", 8090, "key25").Start())
        {
            Yf("Save", "{\"device_key\":\"KEY25\",\"ip\":\"127.0.0.1\",\"type\":1}");
            // The heart-beat sweep is run once by hand here instead of waiting for its timer. It
            // must stamp the row and leave its ip as it was.
            Logic.DeviceHeartBeatYfThirdParty();
        }
        JToken row = Rows(Table).Single();
        Assert.Equal("127.0.0.1", (string)row["ip"]);
        Assert.InRange(DateTime.Parse((string)row["heart_beat_at"]), DateTime.Now.AddMinutes(-1), DateTime.Now);
    }

    [Fact]
    public void PushRecordsAClockInWithItsSnapshotAndLogsAnUnknownTerminal()
    {
        using (var platform = new StandIns.Platform(3269, null).Start())
        {
            byte[] snapshot = Picture();
            // The platform serves Images[1] at /images/1.jpg, which is the path the push below
            // points to.
            lock (platform.Sync)
                platform.Images[1] = snapshot;
            string path = "&path=" + Uri.EscapeDataString("http://127.0.0.1:3269/images/1.jpg");
            Yf("Save", "{\"device_key\":\"KEY26\",\"ip\":\"127.0.0.1\",\"type\":1}");
            int id = AddPerson("A");
            long ms = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // deviceKey key26 matches the stored KEY26. The record takes sign type 1 from the
            // terminal's type and saves the snapshot.
            Logic.FaceRecognitionYfPush("type=face_0&personId=" + id + "&deviceKey=key26&time=" + ms + path + "&ip=127.0.0.1");
            JToken record = Rows("attendance_record").Single();
            Assert.Equal(id, (int)record["personnel_id"]);
            Assert.Equal(1, (int)record["sign_type"]);
            string face = (string)record["real_time_face"];
            // real_time_face is a backslash-separated path under RealTimeFace and today's date. It
            // is relative to Dir + "Photo", so slashes are swapped to read the file back.
            Assert.StartsWith("RealTimeFace\\" + DateTime.Now.ToString("yyyyMMdd") + "\\", face);
            Assert.Equal(snapshot, File.ReadAllBytes(Dir + "Photo/" + face.Replace('\\', '/')));

            // A push from a device key that is not stored records no clock-in. Instead it writes
            // one system_log entry giving the sender's ip.
            Logic.FaceRecognitionYfPush("type=face_0&personId=" + id + "&deviceKey=OTHER&time=" + (ms + 10000) + path + "&ip=127.0.0.8");
            JToken log = Rows("system_log", " WHERE title = '人脸抓拍'").Single();
            Assert.Equal("该人脸设备未添加", (string)log["content"]);
            Assert.Equal("ip:127.0.0.8", (string)log["detail"]);
        }
    }

    [Fact]
    public void SearchFindsConfiguresAndStoresTheSubnetsTerminal()
    {
        using (var terminal = new StandIns.YfTerminal("10.99.0.2", 8090, "abc21").Start())
        {
            Assert.Equal("正在搜索。。。", (string)Yf("Search")["msg"]);
            // The search can take a while, so the callback is given up to 60 seconds.
            JToken found = ((JArray)Callback("FaceRecognitionSearchYf", 1, 60)["data"]).Single();
            Assert.Equal("ABC21", (string)found["device_key"]);
            Assert.Equal("10.99.0.2", (string)found["ip"]);
            Assert.Equal("ABC21", (string)Rows(Table).Single()["device_key"]);
            lock (terminal.Sync)
            {
                // Search points the terminal's heart-beat and push callbacks at port 3267 on this
                // host, whose address on the 10.99.0 subnet may be .1 or .2.
                Assert.Matches(@"^http://10\.99\.0\.[12]:3267/yf/heart_beat$", terminal.HeartBeatUrl);
                Assert.Matches(@"^http://10\.99\.0\.[12]:3267/yf/push$", terminal.CallbackUrl);
            }
        }
    }
}
