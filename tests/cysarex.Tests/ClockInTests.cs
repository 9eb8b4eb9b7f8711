/*
 * Tests clock-ins from the terminal heart-beat and push entry points in Logic, and from
 * Logic.ClockIn directly. Each check reads attendance_record rows or the fnNewPeopleEntry
 * callbacks printed to the output. The tests cover how terminals are matched by mac or device key,
 * the sign type a terminal's type gives, throttling of quick repeats, disabled people, and the
 * head count shown on the LED.
 */
using System;
using System.Collections;
using System.Linq;
using cysarex.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

public class ClockInTests : TestBase
{
    private const string Table = "equipment_face_recognition";

    /// <summary>
    /// Sign types are taken in id order, which is the order the clock-ins were recorded.
    /// </summary>
    private static int[] SignTypes() => Rows("attendance_record", " ORDER BY id").Select(r => (int)r["sign_type"]).ToArray();

    // The last fnNewPeopleEntry callback the program printed.
    private static JObject LastEntry()
    {
        // "fnNewPeopleEntry(" is 17 characters long. Length minus 18 drops that prefix and the
        // closing ')', leaving the JSON.
        string line = Output.Split('\n').Last(l => l.StartsWith("fnNewPeopleEntry(")).TrimEnd('\r');
        return JObject.Parse(line.Substring(17, line.Length - 18));
    }

    [Fact]
    public void TopseeHeartBeatStampsAKnownMacAndAddsAnUnknownOne()
    {
        Run("FaceRecognition", "Save", "{\"mac\":\"AA-01\",\"ip\":\"127.0.0.5\",\"type\":1}");
        // The heart beat sends the mac in lower case. It still stamps the stored AA-01 and keeps
        // its ip, while the unknown aa-02 is stored as AA-02.
        Logic.FaceRecognitionHeartBeat("aa-01");
        Logic.FaceRecognitionHeartBeat("aa-02");

        JArray rows = Rows(Table, " ORDER BY id");
        Assert.Equal(new[] { "AA-01", "AA-02" }, rows.Select(r => (string)r["mac"]));
        Assert.Equal("127.0.0.5", (string)rows[0]["ip"]);
        Assert.All(rows, r => Assert.InRange(DateTime.Parse((string)r["heart_beat_at"]), DateTime.Now.AddMinutes(-1), DateTime.Now));
    }

    [Fact]
    public void TopseePushClocksInWithTheTerminalsTypeAndIsThrottled()
    {
        Run("FaceRecognition", "Save", "{\"mac\":\"AA-28\",\"ip\":\"127.0.0.5\",\"type\":2}");
        int id = AddPerson("A");
        long now = DateTimeOffset.Now.ToUnixTimeSeconds();
        Func<long, string> push = t => "accessRecord=" + JsonConvert.SerializeObject(
            new JObject { { "mac", "aa-28" }, { "datetime", t }, { "faceId", id }, { "ip", "127.0.0.5" } });

        // The push carries its time in unix seconds, and faceId is the person's id.
        Logic.FaceRecognitionPush(push(now));
        Assert.Equal(id, (int)Rows("attendance_record").Single()["personnel_id"]);
        // A push 2 seconds later is not recorded, so only one record exists with sign type 2. A
        // push 3 seconds after the first is recorded with sign type 4.
        Logic.FaceRecognitionPush(push(now + 2));
        Assert.Equal(new[] { 2 }, SignTypes());
        Logic.FaceRecognitionPush(push(now + 3));
        Assert.Equal(new[] { 2, 4 }, SignTypes());
    }

    [Fact]
    public void TerminalsStoredByHeartBeatClockInWithType0()
    {
        int id = AddPerson("A");
        long now = DateTimeOffset.Now.ToUnixTimeSeconds();
        // These terminals exist only because a heart beat stored them, not because of Save. Both
        // the push path and the Yf path then record sign type 0.
        Logic.FaceRecognitionHeartBeat("aa-13");
        Logic.FaceRecognitionPush("accessRecord={\"mac\":\"aa-13\",\"datetime\":" + now + ",\"faceId\":" + id + ",\"ip\":\"127.0.0.5\"}");
        Logic.FaceRecognitionYfHeartBeat("key13");
        // The Yf push takes its time in milliseconds, here 10 seconds after the first push.
        Logic.FaceRecognitionYfPush("type=face_0&personId=" + id + "&deviceKey=key13&time=" + (now + 10) * 1000 + "&path=&ip=127.0.0.1");

        Assert.Equal(new[] { 0, 0 }, SignTypes());
        Assert.Equal(2, Output.Split('\n').Count(l => l.StartsWith("fnNewPeopleEntry(")));
    }

    [Fact]
    public void ClockInRecordsRepeatsAndDisabledPeopleAndShowsTheEntryOnTheLed()
    {
        DB.Insert("department", new Hashtable { { "name", "保安" }, { "is_position", 1 } });
        DB.Insert("department", new Hashtable { { "name", "工程部" }, { "is_position", 0 } });
        // Person a is in position 1 (保安) and department 2 (工程部), so the LED line shows both names.
        int a = AddPerson("张三", "C1", extra: "{\"position\":1,\"department\":2}");
        AddPerson("李四", "C2", status: 0);
        // ContentSwitchTime 1 is the setting in force while the entry and then the head count
        // appear on the LED.
        Setting("Led", new JObject { { "isLed", 1 }, { "ContentSwitchTime", 1 } });
        Func<string, string, int, JObject> clockIn = (faceId, card, type) =>
        {
            Logic.ClockIn(new JObject { { "faceId", faceId }, { "card_no", card }, { "type", type } });
            return LastEntry();
        };

        JObject entry = clockIn(a.ToString(), "", 1);
        Assert.Equal(1, (int)entry["type"]);
        Assert.Equal("C1", (string)entry["card_no"]);
        Assert.Equal("[{\"position\":\"保安\",\"number\":1}]", entry["census"].ToString(Formatting.None));
        string shown = "LED 127.0.0.1: 姓名:张三 | 部门:工程部 | 职位:保安 | 状态:进门 | 打卡时间:";
        WaitFor(() => Output.Contains(shown), 5, "the entry on the LED");
        WaitFor(() => Output.Contains("LED 127.0.0.1: 保安:1"), 5, "the head count on the LED");
        // The entry line has to appear on the LED before the head-count line.
        Assert.True(Output.IndexOf(shown) < Output.IndexOf("LED 127.0.0.1: 保安:1"));

        // The head count follows each entry once.
        Assert.Equal(3, (int)clockIn(a.ToString(), "", 1)["type"]);
        Func<int> counts = () => Output.Split('\n').Count(l => l.StartsWith("LED 127.0.0.1: 保安:1"));
        WaitFor(() => counts() == 2, 5, "the second head count");
        // The short sleep checks that no extra head-count line follows the second entry.
        System.Threading.Thread.Sleep(500);
        Assert.Equal(2, counts());
        Setting("Led", new JObject { { "isLed", 0 } });
        JObject left = clockIn(a.ToString(), "", 2);
        Assert.Equal(2, (int)left["type"]);
        // After a's type-2 clock-out nobody is counted in, so the census is empty.
        Assert.Empty(left["census"]);
        // A disabled person found by card is still recorded, with type 0, and the entry still
        // carries the name.
        JObject disabled = clockIn("", "C2", 1);
        Assert.Equal(0, (int)disabled["type"]);
        Assert.Equal("李四", (string)disabled["name"]);
        Assert.Equal(new[] { 1, 3, 2, 0 }, SignTypes());
    }
}
