/*
 * Tests start-up, registration checks, the scheduled snapshot clean-up and system logging. One
 * test runs a copy of the built program in a fresh folder and reads its database afterwards.
 * Another runs Program.Start in-process with scripted console input. It must close the listener
 * and dispose the timers in its finally block so they do not outlive the test. The rest call the
 * logic methods directly on the per-test database from TestBase and read back the rows they write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Timers;
using cysarex;
using cysarex.Service;
using Newtonsoft.Json.Linq;
using Xunit;

public class ProgramTests : TestBase
{
    [Fact]
    public void StartRefusesAnUnregisteredCopyAndStoresTheMachineCode()
    {
        // Only the executable, its config, the libraries and the schema script are copied, so the
        // copy starts without a database or registration.
        string app = Directory.CreateDirectory(Dir + "app").FullName + "/";
        foreach (string file in new[] { "cysarex.exe", "cysarex.exe.config", "Newtonsoft.Json.dll", "System.Data.SQLite.dll", "System.Data.SQLite.dll.config", "SyrilinDb.sql" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), app + file);
        Process program = Process.Start(new ProcessStartInfo("mono", app + "cysarex.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true });
        // ReadToEnd returns only once the process closes its output.
        string printed = program.StandardOutput.ReadToEnd();
        program.WaitForExit();

        Assert.Contains("您未注册该软件，请注册后使用", printed);
        DB.Source = app + "SyrilinDb.sqlite";
        // Clearing the private static connection makes the next query open the copy's database
        // instead of the test's own.
        typeof(DB).GetField("conn", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        // The stored machine code must equal the code this machine generates.
        Assert.Equal(Fun.GeneratingMachineCode(), Fun.JsonO(DB.GetConfig("basicParameter"))["Code"].ToString());
    }

    [Fact]
    public void VerificationRefusesAMissingProjectAndAWrongRegistrationCode()
    {
        // The 32-character code is set without a project, so the project check has to fail first.
        Setting("basicParameter", new JObject { { "registerCode", "0123456789abcdef0123456789abcdef" } });
        Assert.Equal("项目编码为空", Logic.Verification()["msg"].ToString());

        // Merging keeps the registration code from the step above, so only the code itself is now
        // wrong.
        Setting("basicParameter", new JObject { { "projectNo", "P1" } });
        JObject answer = Logic.Verification();

        Assert.Equal(0, (int)answer["code"]);
        Assert.Equal("注册码不正确", answer["msg"].ToString());
        Assert.Equal("非法注册码", Rows("system_log")[0]["content"].ToString());
    }

    [Fact]
    public void StartRunsTypedCommandsTheTimersAndThePushListener()
    {
        // A folder dated 30 days back lets the test see the clean-up that runs at start-up.
        string old = Dir + "Photo/RealTimeFace/" + DateTime.Now.AddDays(-30).ToString("yyyyMMdd");
        Directory.CreateDirectory(old);
        // The script sends a valid add, a get, an unknown class, an add with no JSON and an
        // unknown method, one per line.
        Console.SetIn(new StringReader("Department Add {\"name\":\"办公室\",\"is_position\":0}\nDepartment Get\nNope Get\nDepartment Add\nDepartment Nope {}\n"));
        try
        {
            Program.Start();
            // The folder's removal shows that start-up has run far enough for the listener on 3267
            // to answer.
            WaitFor(() => !Directory.Exists(old), what: "the start-up clean-up");
            using (WebClient client = new WebClient())
                Assert.Contains("\"code\":1", client.UploadString("http://127.0.0.1:3267/yf/heart_beat", "deviceKey=K1"));
        }
        finally
        {
            Program.Listener.Close();
            // The timers sit in a private static list; they are disposed so they cannot keep
            // firing into later tests' databases.
            foreach (Timer timer in (List<Timer>)typeof(Program).GetField("Timers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                timer.Dispose();
        }

        string printed = Output;
        // Searching after the success message ties the printed department to the add command.
        Assert.Contains("\"name\":\"办公室\"", printed.Substring(printed.IndexOf("添加成功")));
        Assert.Contains("执行失败: Nope Get", printed);
        Assert.Contains("参数缺失", printed);
        Assert.Contains("执行失败: Department Nope {}", printed);
        Assert.Equal("K1", Rows("equipment_face_recognition_yf")[0]["device_key"].ToString());
    }

    [Fact]
    public void DailyCleanUpDeletesSnapshotFoldersOfSevenOrMoreDays()
    {
        string folder = Dir + "Photo/RealTimeFace/";
        // Ages 8 and 7 should go and 6 and 0 should stay, which marks the boundary at seven days.
        foreach (int days in new[] { 8, 7, 6, 0 })
            Directory.CreateDirectory(folder + DateTime.Now.AddDays(-days).ToString("yyyyMMdd"));

        Logic.OverdueClearanceRealTimeFace(null, null);

        Assert.False(Directory.Exists(folder + DateTime.Now.AddDays(-8).ToString("yyyyMMdd")));
        Assert.False(Directory.Exists(folder + DateTime.Now.AddDays(-7).ToString("yyyyMMdd")));
        Assert.True(Directory.Exists(folder + DateTime.Now.AddDays(-6).ToString("yyyyMMdd")));
        Assert.True(Directory.Exists(folder + DateTime.Now.ToString("yyyyMMdd")));
    }

    [Fact]
    public void SystemLogStoresTitleContentAndDetail()
    {
        // The mac belongs to no stored device, so the push is logged instead of recorded; the time
        // is the current ten-digit timestamp.
        Logic.FaceRecognitionPush("accessRecord={\"mac\":\"aa-bb\",\"ip\":\"10.1.2.3\",\"datetime\":" + Fun.GetTimeStampTen() + ",\"faceId\":\"\"}");

        JObject log = (JObject)Rows("system_log")[0];
        Assert.Equal("人脸抓拍", log["title"].ToString());
        Assert.Equal("该人脸设备未添加", log["content"].ToString());
        Assert.Equal("ip:10.1.2.3", log["detail"].ToString());
        Assert.NotEqual("", log["create_at"].ToString());
    }
}
