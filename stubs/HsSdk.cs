// Stands in for the HS face terminal and its vendor SDK. A terminal is at any address that
// answers a ping; it keeps its people and its settings in memory, the settings starting at plain
// defaults (a match score outside 0-100 is refused). Its MAC comes from the address it was first
// found at and stays when it moves.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

class HsTerminal
{
    public string Mac;
    public string Ip;
    public string Netmask = "255.255.255.0";
    public string Gateway = "";

    private readonly Dictionary<string, string[]> people = new Dictionary<string, string[]>();
    private readonly Dictionary<string, string> settings = new Dictionary<string, string>
    {
        { "MatchScore", "80" }, { "ClusterTimesInterval", "0" }, { "WiegandType", "26" }, { "LedMode", "0" },
        { "LedLevel", "50" }, { "ScreenOsdTitle", "" }, { "IspWdr", "0" }, { "AliveDetectEnable", "0" },
        { "SafetyHatStatus", "0" }, { "FaceShow", "1" }, { "RecoDist", "{\"min\":0.5,\"max\":2.0}" }, { "ValidAngleEnable", "0" }
    };
    private TimeSpan clockOffset = TimeSpan.Zero;

    public int FaceTotal
    {
        get { lock (people) return people.Count; }
    }

    /// <summary>
    /// Keeps the person; null when saved, else the terminal's reason.
    /// </summary>
    public string PersonSave(string id, string name, string card, byte[] photo)
    {
        try
        {
            using (Image.FromStream(new MemoryStream(photo))) { }
        }
        catch (Exception)
        {
            return "照片格式错误";
        }
        lock (people)
            people[id] = new[] { name, card };
        return null;
    }

    public bool PersonDelete(string id)
    {
        lock (people)
            return people.Remove(id);
    }

    public bool PersonCleanAll()
    {
        lock (people)
            people.Clear();
        return true;
    }

    public string GetParam(string name)
    {
        switch (name)
        {
            case "SysTime":
                return DateTime.Now.Add(clockOffset).ToString("yyyy-MM-dd HH:mm:ss");
            case "NetConfig":
                return "{\"mac\":\"" + Mac + "\",\"ip\":\"" + Ip + "\",\"netmask\":\"" + Netmask + "\",\"gateway\":\"" + Gateway + "\"}";
        }
        lock (settings)
            return settings.ContainsKey(name) ? settings[name] : null;
    }

    public bool SetParam(string name, string value)
    {
        if (name == "SysTime")
        {
            clockOffset = DateTime.Parse(value) - DateTime.Now;
            return true;
        }
        if (name == "MatchScore" && (int.Parse(value) < 0 || int.Parse(value) > 100))
            return false;
        lock (settings)
        {
            if (!settings.ContainsKey(name))
                return false;
            settings[name] = value;
        }
        return true;
    }

    public void StartStream()
    {
        Console.WriteLine("HS " + Ip + ": real-time video stream running");
    }
}

static class HsSdk
{
    private static readonly List<HsTerminal> terminals = new List<HsTerminal>();

    /// <summary>
    /// The terminal at this address, or null when nothing answers there.
    /// </summary>
    public static HsTerminal Connect(string ip)
    {
        lock (terminals)
        {
            HsTerminal terminal = terminals.FirstOrDefault(t => t.Ip == ip);
            if (terminal != null)
                return terminal;
        }
        try
        {
            if (new Ping().Send(ip, 1000).Status != IPStatus.Success)
                return null;
        }
        catch (Exception)
        {
            return null;
        }
        byte[] address = System.Net.IPAddress.Parse(ip).GetAddressBytes();
        HsTerminal found = new HsTerminal { Ip = ip, Mac = "48-EA-" + BitConverter.ToString(address) };
        lock (terminals)
            terminals.Add(found);
        return found;
    }

    /// <summary>
    /// Moves the terminal with this MAC to the new address.
    /// </summary>
    public static bool SetIpByMac(string mac, string ip, string netmask, string gateway)
    {
        lock (terminals)
        {
            HsTerminal terminal = terminals.FirstOrDefault(t => string.Equals(t.Mac, mac, StringComparison.OrdinalIgnoreCase));
            if (terminal == null)
                return false;
            terminal.Ip = ip;
            terminal.Netmask = netmask;
            terminal.Gateway = gateway;
            return true;
        }
    }
}
