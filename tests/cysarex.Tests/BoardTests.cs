using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using Board = StandIns.Board;

public class BoardTests : TestBase
{
    /// <summary>
    /// T is the controller name passed to Run, and Table is the database table its rows are read
    /// from.
    /// </summary>
    private const string T = "AccessControlMotherboard", Table = "access_control_motherboard";

    // Stores the board's row and loads the stored boards as Program.Start does, until it reports.
    private static void Load(string sn)
    {
        // The sn is pasted into the JSON as it is, so it must be a plain token without quotes.
        Run(T, "Save", "{\"ip\":\"127.0.0.1\",\"sn\":\"" + sn + "\"}");
        new Controller.AccessControlMotherboard().Start();
        // The wait needs exactly one row with a heart_beat_at, so it times out after 10 seconds if
        // none reports, and also if a second stored board has reported.
        WaitFor(() => Rows(Table, " WHERE heart_beat_at IS NOT NULL").Count == 1, 10, "the board's status");
    }

    private static string[] Sent(Board board, string cmd)
    {
        lock (board.Commands)
            return board.Commands.Where(c => (string)c["cmd"] == cmd).Select(c => c["index"] + ":" + c["card"]).ToArray();
    }

    /// <summary>
    /// Splitting on "name(" yields one more piece than there are occurrences. For example, two
    /// callbacks give three pieces, so the count is 2. Matches anywhere in the output count, not
    /// only at the start of a line.
    /// </summary>
    private static int Count(string callback) => Output.Split(new[] { callback + "(" }, StringSplitOptions.None).Length - 1;

    [Fact]
    public void SaveListDelete()
    {
        Assert.Equal("参数缺失", (string)Run(T, "Save", "")["msg"]);
        Assert.Equal("设备保存成功", (string)Run(T, "Save", "{\"ip\":\"10.0.0.5\",\"sn\":\"A1\"}")["msg"]);
        Run(T, "Save", "{\"ip\":\"10.0.0.7\",\"sn\":\"B2\"}");
        // Saving sn A1 again with a new ip changes the existing row rather than adding a third
        // one.
        Run(T, "Save", "{\"ip\":\"10.0.0.6\",\"sn\":\"A1\"}");
        JArray list = (JArray)Run(T, "Get")["data"];
        // B2 comes before A1, and A1 now shows the ip from its second save.
        Assert.Equal(new[] { "B2 10.0.0.7", "A1 10.0.0.6" }, list.Select(r => r["sn"] + " " + r["ip"]));
        // list[1] is A1, so only B2 is left afterwards.
        Assert.Equal("删除成功", (string)Run(T, "Delete", "{\"id\":" + list[1]["id"] + "}")["msg"]);
        Assert.Equal("B2", (string)Rows(Table).Single()["sn"]);
    }

    [Fact]
    public void StatusReportIsStoredAndClockSet()
    {
        // The board's clock starts a minute off, so the controller has to send SetTime to pass the
        // check below.
        using (Board board = new Board("127.0.0.1", 8000, "SN10") { ClockOffset = TimeSpan.FromSeconds(60) }.Start())
        {
            Load("SN10");
            JToken row = Rows(Table, " WHERE sn = 'SN10'").Single();
            Assert.Equal("127.0.0.1", (string)row["ip"]);
            Assert.InRange(DateTime.Parse((string)row["heart_beat_at"]), DateTime.Now.AddSeconds(-10), DateTime.Now);
            // The board counts as corrected once it is within 10 seconds of local time, and
            // exactly one SetTime must have been sent.
            WaitFor(() => Math.Abs(board.ClockOffset.TotalSeconds) < 10, 5, "SetTime");
            Assert.Single(Sent(board, "SetTime"));
        }
    }

    [Fact]
    public void SwipeClocksInThrottledByTheInterval()
    {
        int id = AddPerson("Li", "1001");
        // With a 60 interval, the second swipe below has to be refused with the "频率过快" message.
        Setting("BasicSettings", new JObject { { "FaceRecognitionIntervalTime", 60 } });
        using (Board board = new Board("127.0.0.1", 8000, "SN11").Start())
        {
            Load("SN11");
            board.Swipe("1001");
            WaitFor(() => Count("fnNewPeopleEntry") == 1, 10, "the clock-in");
            board.Swipe("1001", 11);
            WaitFor(() => Output.Contains("频率过快"), 10, "the throttled swipe");
            // With the interval set to 0, the same swipe goes through and becomes the clock-out,
            // so the person has sign types 1 then 2.
            Setting("BasicSettings", new JObject { { "FaceRecognitionIntervalTime", 0 } });
            board.Swipe("1001", 11);
            WaitFor(() => Count("fnNewPeopleEntry") == 2, 10, "the clock-out");
            Assert.Equal(new[] { 1, 2 }, Rows("attendance_record", " WHERE personnel_id = " + id).Select(r => (int)r["sign_type"]));
        }
    }

    [Fact]
    public void AddCardSendsChosenPeopleDisabledAsCardZero()
    {
        // A has card 2001, B has a card but status 0, C has no card, D has card 2004, and E is
        // marked deleted.
        int a = AddPerson("A", "2001"), b = AddPerson("B", "2002", 0);
        AddPerson("C");
        int d = AddPerson("D", "2004"), e = AddPerson("E", "2005", extra: "{\"is_deleted\":1}");
        using (Board board = new Board("127.0.0.1", 8000, "SN13").Start())
        {
            Load("SN13");
            Run(T, "AddCard", "{\"personnel_id\":[" + a + "," + b + "]}");
            WaitFor(() => Count("PersonnelAddedToEquipment") == 1 && Sent(board, "AddCard2Door").Length >= 2, 10, "the chosen cards");
            Run(T, "AddCard", "{\"personnel_id\":\"all\"}");
            // "all" adds four commands to the two from the first upload: A, B, D and E. C is left
            // out because it has no card.
            WaitFor(() => Count("PersonnelAddedToEquipment") == 2 && Sent(board, "AddCard2Door").Length >= 6, 10, "all cards");
            Run(T, "AddCard", "{\"personnel_id\":[]}");
            // An empty choice still produces its callback but sends no command.
            WaitFor(() => Count("PersonnelAddedToEquipment") == 3, 10, "an empty choice");
            // The board index is the person id minus one. Disabled B and deleted E are sent with
            // card 0, so each one's slot holds no card.
            string[] once = { (a - 1) + ":2001", (b - 1) + ":0" };
            Assert.Equal(once.Concat(once).Concat(new[] { (d - 1) + ":2004", (e - 1) + ":0" }), Sent(board, "AddCard2Door"));
        }
    }

    [Fact]
    public void SearchFindsStoresInitialisesAndListsTheBoard()
    {
        using (Board board = new Board("10.99.0.2", 8000, "SN12").Start())
        {
            // Search answers at once, and the list comes later as a printed callback, waited for
            // up to 15 seconds.
            Assert.Equal("正在搜索。。。", (string)Run(T, "Search")["msg"]);
            WaitFor(() => Count("AccessControlMotherboardSearch") == 1, 15, "the list");
            string line = Output.Split('\n').First(l => l.StartsWith("AccessControlMotherboardSearch("));
            // The prefix "AccessControlMotherboardSearch(" is 31 characters long. The rest, with
            // any trailing '\r' and ')' trimmed, is the JSON payload.
            JToken row = JObject.Parse(line.Substring(31).TrimEnd('\r', ')'))["data"].Single();
            Assert.Equal("SN12 10.99.0.2", row["sn"] + " " + row["ip"]);
            Assert.NotNull(Rows(Table, " WHERE sn = 'SN12' AND ip = '10.99.0.2'").Single()["heart_beat_at"]);
            // Linking a found board sends it exactly one SetTime and one AddTimeZone.
            WaitFor(() => Sent(board, "SetTime").Length == 1 && Sent(board, "AddTimeZone").Length == 1, 5, "initialisation");

            // A second search keeps the linked board once.
            Run(T, "Search");
            WaitFor(() => Count("AccessControlMotherboardSearch") == 2, 15, "the second list");
            // Program.MotherboardS holds exactly one entry for this ip after both searches.
            Assert.Single(cysarex.Program.MotherboardS, m => m.IP == "10.99.0.2");
        }
    }
}
