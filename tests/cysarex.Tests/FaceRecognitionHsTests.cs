/*
 * Tests the HS face terminal through Run("FaceRecognitionHs", ...) against terminals connected in
 * process and registered in Program.FaceRecognitionHs. The tests cover rows saved by mac with live
 * online and staff counts, real-time video, sending and removing people, clearing a terminal,
 * reading and writing its settings, and moving it to a new address. Photo writes small JPEGs under
 * Dir + "Photo", which PutOn and AddPerson refer to by file name. Callback returns the payload of
 * the n-th printed callback of a name, waiting up to 10 seconds for it.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using cysarex;
using Newtonsoft.Json.Linq;
using Xunit;

public class FaceRecognitionHsTests : TestBase
{
    private const string Table = "equipment_face_recognition_hs";

    // As Program.Start connects a stored terminal.
    private static Equipment.FaceRecognitionHs Connect(string ip)
    {
        // Connect comes before the add, so the list only holds terminals that have been given an
        // address.
        var e = new Equipment.FaceRecognitionHs();
        e.Connect(ip);
        Program.FaceRecognitionHs.Add(e);
        return e;
    }

    private string Photo(string name)
    {
        Directory.CreateDirectory(Dir + "Photo");
        using (var bitmap = new Bitmap(16, 16))
            bitmap.Save(Dir + "Photo/" + name, ImageFormat.Jpeg);
        return name;
    }

    private void PutOn(Equipment.FaceRecognitionHs e, string id)
    {
        // The person's id doubles as name and photo file name, with an empty card number.
        e.PersonSave(new JObject { { "id", id }, { "name", id }, { "card_no", "" }, { "photo", Dir + "Photo/" + Photo(id + ".jpg") } });
    }

    // The n-th callback of that name the program printed.
    private static JObject Callback(string name, int n = 1)
    {
        Func<string[]> lines = () => Output.Split('\n').Where(l => l.StartsWith(name + "(")).ToArray();
        WaitFor(() => lines().Length >= n, 10, name);
        string line = lines()[n - 1].TrimEnd('\r');
        // Dropping the name, the '(' and the final ')' leaves the JSON. For example, "X({...})"
        // gives "{...}".
        return JObject.Parse(line.Substring(name.Length + 1, line.Length - name.Length - 2));
    }

    private static JObject Hs(string method, string json = "") => Run("FaceRecognitionHs", method, json);

    [Fact]
    public void SaveByMacGetWithLiveStatusAndDelete()
    {
        PutOn(Connect("127.0.0.141"), "1");
        Connect("10.99.0.6");
        Assert.Equal(1, (int)Hs("Save", "{\"mac\":\"M1\",\"ip\":\"127.0.0.9\"}")["code"]);
        // Saving mac M1 again with another ip changes the stored row, so Get lists M1 under
        // 127.0.0.141.
        Hs("Save", "{\"mac\":\"M1\",\"ip\":\"127.0.0.141\"}");
        Hs("Save", "{\"mac\":\"M2\",\"ip\":\"10.99.0.6\"}");

        JArray list = (JArray)Hs("Get")["data"];
        Assert.Equal(new[] { "M2", "M1" }, list.Select(r => (string)r["mac"]));
        Assert.Equal("127.0.0.141", (string)list[1]["ip"]);
        Assert.Equal(new[] { 0, 1 }, list.Select(r => (int)r["is_online"]));
        Assert.Equal(new[] { 0, 1 }, list.Select(r => (int)r["total_staff"]));

        Assert.Equal("删除成功", (string)Hs("Delete", "{\"id\":" + list[1]["id"] + "}")["msg"]);
        Assert.Equal("M2", (string)Rows(Table).Single()["mac"]);
    }

    [Fact]
    public void RealVideoStartsOnlyForAConnectedTerminal()
    {
        Connect("127.0.0.143");
        // The success message appears only alongside the terminal's "stream running" line in the
        // output.
        Assert.Equal("启动实时视频成功", (string)Hs("RealVideo", "{\"ip\":\"127.0.0.143\"}")["msg"]);
        Assert.Contains("HS 127.0.0.143: real-time video stream running", Output);

        JObject refused = Hs("RealVideo", "{\"ip\":\"127.0.0.144\"}");
        Assert.Equal(0, (int)refused["code"]);
        Assert.Equal("启动实时视频失败，请检查设备是否在线", (string)refused["msg"]);
    }

    [Fact]
    public void SendPersonSavesRemovesAndReportsMissingPhotos()
    {
        const string ip = "127.0.0.145";
        var e = Connect(ip);
        AddPerson("甲", photo: Photo("a.jpg"));
        AddPerson("乙", photo: Photo("b.jpg"));
        int c = AddPerson("丙", photo: Photo("c.jpg"));
        int d = AddPerson("丁", photo: "none.jpg");

        // SendPerson answers at once. The outcome arrives later as a PersonnelAddedToEquipment
        // callback, keyed by terminal ip.
        Assert.Equal("正在添加。。。", (string)Hs("SendPerson", "{\"personnel_id\":\"all\",\"ip\":[\"" + ip + "\"]}")["msg"]);
        JObject failed = Callback("PersonnelAddedToEquipment");
        // Three of the four people are stored. 丁's photo file does not exist, so 丁 is listed as
        // failed and also logged to system_log.
        Assert.Equal(3, e.GetFaceIDTotal());
        string reason = "id:" + d + "，姓名:丁，失败原因:照片不存在";
        Assert.Equal(new[] { reason }, failed["data"][ip].Select(t => (string)t));
        JObject log = (JObject)Rows("system_log", " WHERE content = '添加至设备失败人员'").Single();
        Assert.Contains(reason, (string)log["detail"]);

        // Once c is disabled, sending c again removes it from the terminal, leaving two faces and
        // an all-added message.
        DB.Edit("personnel_details", "id", new Hashtable { { "id", c }, { "status", 0 } });
        Hs("SendPerson", "{\"personnel_id\":[" + c + "],\"ip\":[\"" + ip + "\"]}");
        Assert.Equal("人员全部添加成功", (string)Callback("PersonnelAddedToEquipment", 2)["msg"]);
        Assert.Equal(2, e.GetFaceIDTotal());

        // An ip with no connected terminal gets the offline message as its only entry.
        Hs("SendPerson", "{\"personnel_id\":[],\"ip\":[\"127.0.0.199\"]}");
        Assert.Equal("人员添加失败，请检查设备是否在线", (string)Callback("PersonnelAddedToEquipment", 3)["data"]["127.0.0.199"].Single());
    }

    [Fact]
    public void PersonCleanAllEmptiesTheTerminal()
    {
        var e = Connect("127.0.0.146");
        PutOn(e, "1");
        PutOn(e, "2");
        Assert.Equal("清空设备人员数据成功", (string)Hs("PersonCleanAll", "{\"ip\":\"127.0.0.146\"}")["msg"]);
        Assert.Equal(0, e.GetFaceIDTotal());
    }

    [Fact]
    public void SetConfigReadsBackAndListsFailedSettings()
    {
        const string ip = "127.0.0.147";
        Connect(ip);
        JObject set = JObject.Parse("{\"MatchScore\":90,\"ClusterTimesInterval\":5,\"WiegandType\":34,\"LedMode\":1,\"LedLevel\":70," +
            "\"ScreenOsdTitle\":\"工地\",\"IspWdr\":1,\"AliveDetectEnable\":1,\"SafetyHatStatus\":1,\"FaceShow\":0,\"ValidAngleEnable\":1}");
        // SysTime and RecoDist are set along with the plain values, but they are read back
        // differently and checked on their own below.
        JObject config = new JObject(set) { { "ip", ip }, { "SysTime", "2030-01-02 03:04:05" }, { "RecoDist", JObject.Parse("{\"min\":0.8,\"max\":2.5}") } };
        Assert.Equal("设置人脸配置信息成功", (string)Hs("SetConfig", config.ToString())["msg"]);

        JObject read = (JObject)Hs("GetConfig", "{\"ip\":\"" + ip + "\"}")["data"];
        // Every value comes back as a string equal to the one sent, so numbers are compared in
        // their string form.
        foreach (JProperty p in set.Properties())
            Assert.Equal((string)p.Value, (string)read[p.Name]);
        // The terminal's clock is allowed to run up to 5 seconds past the time that was set.
        Assert.InRange((DateTime.Parse((string)read["SysTime"]) - new DateTime(2030, 1, 2, 3, 4, 5)).TotalSeconds, 0, 5);
        // RecoDist is read back as a JSON string that has to be parsed again.
        JObject dist = JObject.Parse((string)read["RecoDist"]);
        Assert.Equal(0.8, (double)dist["min"]);
        Assert.Equal(2.5, (double)dist["max"]);

        // The terminal refuses a score out of range: that setting is listed, the others are set.
        config["MatchScore"] = 150;
        config["LedLevel"] = 20;
        JObject answer = Hs("SetConfig", config.ToString());
        // Code 2 means some settings failed. data lists only the refused MatchScore, and the
        // LedLevel of 20 sent in the same call is still applied.
        Assert.Equal(2, (int)answer["code"]);
        Assert.Equal("设置人脸比对确性分数失败", (string)Assert.Single(answer["data"]));
        Assert.Equal("20", (string)Hs("GetConfig", "{\"ip\":\"" + ip + "\"}")["data"]["LedLevel"]);
    }

    [Fact]
    public void SetNetMovesAndReconnectsTheTerminal()
    {
        Connect("127.0.0.149");
        Hs("Save", "{\"mac\":\"48-EA-7F-00-00-95\",\"ip\":\"127.0.0.149\"}");
        string net = "{\"mac\":\"48-EA-7F-00-00-95\",\"ip\":\"127.0.0.150\",\"netmask\":\"255.0.0.0\",\"gateway\":\"127.0.0.1\"}";
        Assert.Equal("设置网络参数配置成功", (string)Hs("SetNet", net)["msg"]);

        // The move is announced through a DiscoveryNewEquipment callback, which shows the new ip
        // as online. The stored row is updated, and video starts on the new address, so the
        // terminal was reconnected there.
        JToken row = Callback("DiscoveryNewEquipment")["data"].Single();
        Assert.Equal("127.0.0.150", (string)row["ip"]);
        Assert.Equal(1, (int)row["is_online"]);
        Assert.Equal("127.0.0.150", (string)Rows(Table).Single()["ip"]);
        Assert.Equal("启动实时视频成功", (string)Hs("RealVideo", "{\"ip\":\"127.0.0.150\"}")["msg"]);
    }
}
