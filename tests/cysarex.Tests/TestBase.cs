/*
 * Gives each test a fresh temporary folder and a fresh SQLite database built from the schema
 * script. It also resets the static state the program keeps between runs. The console is replaced
 * once per process with a writer that records everything printed into a shared buffer and still
 * echoes it to the real console; each test clears the buffer at its start. The helpers run
 * commands, read rows as JSON, merge settings, add people and poll for conditions.
 */
using System;
using System.Collections;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using cysarex;
using cysarex.Service;
using Newtonsoft.Json.Linq;

/// <summary>
/// Each test works on a database and a program folder of its own, with the console captured.
/// </summary>
public abstract class TestBase : IDisposable
{
    /// <summary>
    /// One buffer serves all tests; the constructor clears it, and every access locks on it.
    /// </summary>
    private static readonly StringBuilder output = new StringBuilder();
    /// <summary>
    /// The real console is kept before the static constructor replaces it, so captured text can
    /// still be echoed.
    /// </summary>
    private static readonly TextWriter console = Console.Out;

    protected readonly string Dir;

    static TestBase()
    {
        // The synchronized wrapper serializes writes from timer and listener threads.
        Console.SetOut(TextWriter.Synchronized(new CaptureWriter()));
    }

    protected TestBase()
    {
        // A new GUID per test keeps folders and databases apart.
        Dir = Path.Combine(Path.GetTempPath(), "cysarex-" + Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(Dir);
        Program.PATH = Dir;
        // Closing and clearing the private static connection makes the next DB call open this
        // test's file.
        FieldInfo conn = typeof(DB).GetField("conn", BindingFlags.NonPublic | BindingFlags.Static);
        ((SQLiteConnection)conn.GetValue(null))?.Close();
        conn.SetValue(null, null);
        DB.Source = Dir + "SyrilinDb.sqlite";
        DB.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyrilinDb.sql")));
        // Url is read from the setting the schema script stored.
        Program.Url = Fun.JsonO(DB.GetConfig("basicParameter"))["Url"].ToString();
        // Program statics survive between tests, so they are reset here.
        Program.FaceRecognitionPushDate = 0;
        Program.MotherboardS.Clear();
        Program.FaceRecognitionHs.Clear();
        lock (output)
            output.Clear();
    }

    public virtual void Dispose()
    {
    }

    /// <summary>
    /// What the program printed since the test began.
    /// </summary>
    protected static string Output
    {
        get { lock (output) return output.ToString(); }
    }

    /// <summary>
    /// A typed command, as the program passes it on.
    /// </summary>
    protected static JObject Run(string className, string method, string json = "")
    {
        // Execute returns a JSON string, which is parsed so tests can index the answer.
        return JObject.Parse(new Logic().Execute(className, method, json));
    }

    protected static JArray Rows(string table, string where = null)
    {
        // The where text is appended as given, so callers start it with a space.
        return JArray.Parse(DB.Select(table, "*", where));
    }

    /// <summary>
    /// Merges the values into a stored setting.
    /// </summary>
    protected static void Setting(string name, JObject values)
    {
        // JObject.Merge overwrites the named keys and keeps the rest; for example, merging
        // projectNo "" leaves Code and registerCode as they were.
        JObject setting = Fun.JsonO(DB.GetConfig(name));
        setting.Merge(values);
        DB.EditConfig(name, setting.ToString());
    }

    protected static int AddPerson(string name, string card = "", int status = 1, string photo = "", string extra = null)
    {
        // Defaults make an active person with no card or photo, whose id card is derived from the
        // name.
        Hashtable row = new Hashtable { { "name", name }, { "card_no", card }, { "status", status }, { "photo", photo }, { "idcard", name + "-id" }, { "idcard_sha1", Fun.MD5Encrypt32(name) } };
        if (extra != null)
            foreach (JProperty p in JObject.Parse(extra).Properties())
                row[p.Name] = p.Value.ToString();
        DB.Insert("personnel_details", row);
        // The id is found by name, so names must be unique within a test; otherwise the first
        // match is returned.
        return (int)Rows("personnel_details", " WHERE name = '" + name + "'")[0]["id"];
    }

    /// <summary>
    /// Waits until the condition holds, or fails after the given seconds.
    /// </summary>
    protected static void WaitFor(Func<bool> condition, int seconds = 15, string what = "condition")
    {
        // Checks every 100 ms until the deadline, then fails with the captured output to show what
        // the program printed.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end)
                throw new TimeoutException("waited in vain for " + what + "; output:\n" + Output);
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Only the char and string overloads are overridden; the other TextWriter writes reach the
    /// buffer through them.
    /// </summary>
    private class CaptureWriter : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (output)
                output.Append(value);
            console.Write(value);
        }

        public override void Write(string value)
        {
            lock (output)
                output.Append(value);
            console.Write(value);
        }
    }
}
