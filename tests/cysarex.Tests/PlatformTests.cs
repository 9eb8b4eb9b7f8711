/*
 * Tests the service's exchange with a local platform that serves projects from a seed file.
 * StartPlatform writes a seed photo and two projects, points the stored basic parameters at
 * project P1 with machine code M1, and starts the platform on port 3268. Each test disposes the
 * platform when it ends. The tests then run department, attendance and personnel sync through the
 * service and check both sides: what the platform received, and what was written back to the local
 * tables and the system log. They also cover refused projects, which are logged, and an
 * unregistered machine code, which clears the registration.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using cysarex.Service;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

public class PlatformTests : TestBase
{
    // P1 takes any machine code and holds 王五; P2 takes only the machine code OTHER.
    private Platform StartPlatform()
    {
        // An 8×8 JPEG gives the seeded person a real photo file, so the personnel test can compare
        // the downloaded copy byte for byte.
        using (Bitmap picture = new Bitmap(8, 8))
            picture.Save(Dir + "seed.jpg", ImageFormat.Jpeg);
        // Department and position come as "id#name"; the personnel test expects 3 and 4 to become
        // the stored department and position ids.
        JObject wang = new JObject { ["name"] = "王五", ["idcard"] = "110", ["photo"] = Dir + "seed.jpg", ["department"] = "3#木工班", ["position"] = "4#班长" };
        File.WriteAllText(Dir + "seed.json", new JObject { ["projects"] = new JArray(
            new JObject { ["id"] = "P1", ["people"] = new JArray(wang) },
            new JObject { ["id"] = "P2", ["codes"] = new JArray("OTHER") }) }.ToString());
        // Setting merges, so other keys of basicParameter such as Url stay as the schema stored
        // them.
        Setting("basicParameter", new JObject { ["projectNo"] = "P1", ["Code"] = "M1", ["registerCode"] = "R1" });
        return new Platform(3268, Dir + "seed.json").Start();
    }

    private static void AddRecord(int person)
    {
        // No is_upload value is given, so the row starts as pending for the attendance upload.
        DB.Insert("attendance_record", new Hashtable { { "personnel_id", person }, { "sign_type", 1 } });
    }

    [Fact]
    public void UploadDepartmentInfo_SendsDepartmentsWithPrincipalPlatformId()
    {
        using (Platform platform = StartPlatform())
        {
            // The extra JSON becomes a column value, so the principal's platform id is the string
            // "77".
            int boss = AddPerson("张三", extra: "{\"platform_id\":\"77\"}");
            DB.Insert("department", new Hashtable { { "name", "木工班" }, { "principal_id", boss }, { "principal_name", "张三" } });
            // A row with is_position 1 is a position, and the single-department assertion below
            // expects it not to be sent.
            DB.Insert("department", new Hashtable { { "name", "班长" }, { "is_position", 1 } });
            Assert.Equal("上传部门信息成功", (string)Run("Department", "UploadDepartmentInfo")["msg"]);
            JObject sent = Assert.Single(platform.DepartmentsOf("P1"));
            // personnel_id carries the principal's platform id, not the local row id.
            Assert.Equal(new[] { "木工班", "77", "张三" }, new[] { "name", "personnel_id", "personnel_name" }.Select(k => (string)sent[k]));

            // Merging an empty projectNo keeps Code and registerCode, so only the missing project
            // code is tested.
            Setting("basicParameter", new JObject { ["projectNo"] = "" });
            JObject answer = Run("Department", "UploadDepartmentInfo");
            Assert.Equal(0, (int)answer["code"]);
            Assert.Equal("上传失败，项目编码为空", (string)answer["msg"]);
        }
    }

    [Fact]
    public void UploadAttendance_SendsEveryPendingRecordOfPeopleWithPlatformId()
    {
        using (Platform platform = StartPlatform())
        {
            // Only the first person has a platform id, so one of the four records must stay
            // pending.
            int zhang = AddPerson("张三", extra: "{\"platform_id\":\"5\"}"), li = AddPerson("李四");
            foreach (int person in new[] { zhang, zhang, zhang, li })
                AddRecord(person);
            Run("Attendance", "UploadAttendance");
            // The command path returns before the upload finishes, so the test polls until exactly
            // the three records of the person with a platform id are marked.
            WaitFor(() => Rows("attendance_record", " WHERE is_upload = 1").Count == 3, 15, "three records marked 1");
            Assert.Equal(new[] { "5", "5", "5" }, platform.AttendanceOf("P1").Select(r => (string)r["personnel_id"]));

            // 李四's record waits until he has a platform id.
            DB.Edit("personnel_details", "id", new Hashtable { { "id", li }, { "platform_id", "6" } });
            // The null sender and arguments match a timer handler; this direct call is checked
            // without waiting.
            Logic.UploadAttendance(null, null);
            // Once the person has a platform id, their waiting record is sent and appears last.
            Assert.Equal("6", (string)platform.AttendanceOf("P1").Last()["personnel_id"]);
        }
    }

    [Fact]
    public void UploadAttendance_RefusedBatchGoesBackToPending()
    {
        using (StartPlatform())
        {
            // The platform does not know project NOPE, so it refuses the batch.
            Setting("basicParameter", new JObject { ["projectNo"] = "NOPE" });
            AddRecord(AddPerson("张三", extra: "{\"platform_id\":\"5\"}"));
            Logic.UploadAttendance(null, null);
            // The record is expected back at 0, pending again for a later run.
            Assert.Equal(0, (int)Rows("attendance_record")[0]["is_upload"]);
            Assert.Contains("项目不存在", (string)Rows("system_log", " WHERE title = '上传考勤'")[0]["content"]);
        }
    }

    [Fact]
    public void ObtainPersonnel_UploadsLocalPeopleThenStoresPlatformPeople()
    {
        using (Platform platform = StartPlatform())
        {
            // This person has no platform id, so ObtainPersonnel must upload them first.
            int local = AddPerson("张三");
            // Department 3 already exists with another name and a principal; the seed's "3#木工班" is
            // expected to rename it and keep the principal.
            DB.Insert("department", new Hashtable { { "id", 3 }, { "name", "木工" }, { "principal_name", "赵六" } });
            Logic.ObtainPersonnel();
            JObject zhang = (JObject)Rows("personnel_details", " WHERE id = " + local)[0];
            Assert.Equal(1, (int)zhang["is_upload"]);
            // The platform_id stored locally is the id the platform gave the uploaded person.
            Assert.Equal((string)platform.PeopleOf("P1").Single(p => (string)p["name"] == "张三")["id"], (string)zhang["platform_id"]);

            // The seeded person is stored after ObtainPersonnel returns, so the test waits for the
            // row.
            WaitFor(() => Rows("personnel_details", " WHERE name = '王五'").Count == 1, 10, "王五 stored");
            JObject wang = (JObject)Rows("personnel_details", " WHERE name = '王五'")[0];
            Assert.Equal((string)platform.PeopleOf("P1").Single(p => (string)p["name"] == "王五")["id"], (string)wang["platform_id"]);
            // Backslashes are turned into slashes so the path check holds whichever separator the
            // stored path uses.
            string photo = ((string)wang["photo"]).Replace('\\', '/');
            Assert.StartsWith("personnel/photo/", photo);
            Assert.Equal(File.ReadAllBytes(Dir + "seed.jpg"), File.ReadAllBytes(Dir + "Photo/" + photo));
            Assert.Equal(new[] { 3, 4 }, new[] { (int)wang["department"], (int)wang["position"] });
            // Position 4 did not exist locally; the expected row has is_position 1 and an empty
            // principal name.
            Assert.Equal(new[] { "3 木工班 0 赵六", "4 班长 1 " }, Rows("department").Select(d => d["id"] + " " + d["name"] + " " + d["is_position"] + " " + d["principal_name"]));
        }
    }

    [Fact]
    public void ObtainPersonnel_LogsUnknownProjectAndStopsUnregisteredMachine()
    {
        using (StartPlatform())
        {
            Setting("basicParameter", new JObject { ["projectNo"] = "NOPE" });
            Logic.ObtainPersonnel();
            Assert.Contains("项目不存在", (string)Rows("system_log", " WHERE title = '获取人员信息'")[0]["content"]);
            // A refused project leaves the registration code untouched.
            Assert.Equal("R1", (string)Fun.JsonO(DB.GetConfig("basicParameter"))["registerCode"]);

            // The program listening on 3267 stands for this program's push listener.
            Process program = Process.Start(new ProcessStartInfo("mono", "StandIns.exe platform 3267")
            { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // The first line read confirms the port is taken before the service is asked to
                // reach it.
                Assert.Contains("listening", program.StandardOutput.ReadLine());
                Setting("basicParameter", new JObject { ["projectNo"] = "P2" });
                Logic.ObtainPersonnel();
                // P2 accepts only machine code OTHER and this machine's code is M1, so the
                // registration code is expected to be cleared.
                Assert.Equal("", (string)Fun.JsonO(DB.GetConfig("basicParameter"))["registerCode"]);
                Assert.True(program.WaitForExit(5000), "the program on port 3267 still runs");
            }
            finally
            {
                // The process is killed if an assertion failed first, so it does not keep port
                // 3267 for later tests.
                if (!program.HasExited)
                    program.Kill();
            }
        }
    }
}
