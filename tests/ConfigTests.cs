/*
 * Tests the plug-in's config handling on a server and on a joining client, driving the stepped
 * stubs through Host. One test checks three things after start-up: the plug-in's sections are
 * written to its file, the listed game methods are patched under the plug-in's Harmony id, and the
 * authority's snapshot holds both its own kag entries and the races mod's entries. The client
 * tests check that a server snapshot is applied and held while connected and that the client's own
 * values return after disconnecting. They also check that bad packets are refused and the player
 * still spawns. The last test checks that the server reloads its file only when the write time
 * changed or when forced.
 */
using System;
using System.IO;
using System.Linq;
using DalriFen;
using HarmonyLib;
using Xunit;

public class ConfigTests
{
    [Fact]
    public void Start_binds_every_entry_installs_under_its_id_and_discovers_the_shared_entries()
    {
        Host.Server();
        // Headers and key names are searched for as plain text, so the check passes whatever
        // values or comment lines the file holds.
        string file = File.ReadAllText(Plugin.One.Config.ConfigFilePath);
        foreach (string line in new[] { "[Time]", "DayDurationMinutes =", "NightDurationMinutes =", "[Death]", "KeepInventoryOnDeath =",
                     "[Spawn]", "DefaultSpawnCoordinates =", "[Interface]", "BlueMenuTheme =" })
            Assert.Contains(line, file);
        // Collects, as Type.Method names, every patched method whose patch info lists the
        // plug-in's Harmony id as an owner; a patch installed under any other id would not count.
        var owned = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("welteren.additional"))
            .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (string method in new[] { "EnvMan.FixedUpdate", "Player.OnDeath", "Game.FindSpawnPoint", "EnvMan.GetEnvironmentOverride", "Humanoid.UseItem",
                     "Sheet.Tick", "InventoryGui.Awake", "MenuScene.Update", "ZNet.OnNewConnection", "ZNet.Disconnect" })
            Assert.Contains(method, owned);
        // Each entry line starts with its owner, followed by the tab-separated Base64 section and
        // key; the races line shows that another plug-in's entries are shared too.
        string snapshot = Plugin.One.Authority.Snapshot();
        Assert.Contains("\nkag\t", snapshot);
        Assert.Contains("\nraces\t" + Host.Base64("Death") + "\t" + Host.Base64("Permadeath") + "\t", snapshot);
    }

    [Fact]
    public void Client_applies_the_server_snapshot_keeps_it_locked_and_gets_its_own_values_back()
    {
        var day = Host.Entry<int>("DayDurationMinutes");
        var spawn = Host.Entry<string>("DefaultSpawnCoordinates");
        // The server's snapshot: the same entries with its own values.
        day.Value = 45; spawn.Value = "100, 50";
        // Snapshot reads the live values, so this packet carries 45 and "100, 50", while the
        // values set next stand for the client's own.
        string packet = Plugin.One.Authority.Snapshot();
        day.Value = 21; spawn.Value = "";
        // Kept so the test can show later that holding the server's values never rewrites the
        // client's file.
        string file = File.ReadAllText(Plugin.One.Config.ConfigFilePath);

        using ZRpc server = Host.JoinAsClient();
        Host.Step(5, 1f);
        Assert.True(Player.m_localPlayer == null); // waiting for the server's values
        server.Invoke("DalriFen_Config", packet);
        Host.StepUntil(() => Plugin.One.HasServerConfig(ZNet.instance));
        Assert.Equal(45, day.Value);
        // While server values are held, a local assignment does not stick, so the entry still
        // reads 45 after being set to 10.
        day.Value = 10;
        Assert.Equal(45, day.Value);
        Host.Step(3);
        // The server's coordinates "100, 50" give x = 100 and z = 50, with y at ground height plus
        // 0.25.
        Host.AssertAt(100f, ZoneSystem.instance.m_groundHeight + 0.25f, 50f, Player.m_localPlayer.transform.position);
        // Only the server schedules a skip to the morning.
        EnvMan.instance.SkipToMorning();
        Assert.False(EnvMan.instance.m_skipTime);
        Assert.Equal(file, File.ReadAllText(Plugin.One.Config.ConfigFilePath));

        // Closing the connection drops the server config, and the client's own values return: 21
        // for the day and an empty string for the spawn.
        server.Dispose();
        Host.StepUntil(() => !Plugin.One.HasServerConfig(ZNet.instance));
        Assert.Equal(21, day.Value);
        Assert.Equal("", spawn.Value);
        Host.Server();
    }

    [Fact]
    public void Client_refuses_a_malformed_packet_another_entry_set_or_a_bad_value_and_spawns_after_15_seconds()
    {
        string good = Plugin.One.Authority.Snapshot();
        // This is the day line without its owner field, so the third packet differs from the good
        // one only in that value, which goes from 21 to many.
        string day = Host.Base64("Time") + "\t" + Host.Base64("DayDurationMinutes") + "\t";
        // Three bad packets are sent: one with no entry lines, one with an extra Time.Extra entry
        // that the client does not have, and one whose day value does not parse as an int.
        string[] packets = { "KAGCFG1\n", good + "kag\t" + Host.Base64("Time") + "\t" + Host.Base64("Extra") + "\t" + Host.Base64("1") + "\n",
            good.Replace(day + Host.Base64("21"), day + Host.Base64("many")) };
        var log = new StringWriter();
        TextWriter console = Console.Out;
        // The stub log sources write to Console, so redirecting it lets the test read each refusal
        // from the log text.
        Console.SetOut(log);
        try
        {
            using ZRpc server = Host.JoinAsClient();
            foreach (string packet in packets) server.Invoke("DalriFen_Config", packet);
            // Splitting on "refused" gives four parts once the word has been logged three times,
            // once for each packet.
            Host.StepUntil(() => log.ToString().Split("refused").Length == 4);
            Assert.False(Plugin.One.HasServerConfig(ZNet.instance));
            Assert.Equal(21, Host.Entry<int>("DayDurationMinutes").Value);
            // Sixteen one-second steps pass the 15 seconds after which a client without server
            // values spawns anyway, here at the origin.
            Host.Step(16, 1f);
            Host.AssertAt(0f, 0f, 0f, Player.m_localPlayer.transform.position);
        }
        finally { Console.SetOut(console); }
        Assert.Contains("Invalid configuration packet", log.ToString());
        Assert.Contains("schema differs", log.ToString());
        Assert.Contains("'many'", log.ToString());
        Host.Server();
    }

    [Fact]
    public void Server_reloads_a_file_only_when_it_changed_or_when_forced_and_sends_it_to_each_client()
    {
        Host.Server();
        ConfigAuthority authority = Plugin.One.Authority;
        string path = Plugin.One.Config.ConfigFilePath;
        var night = Host.Entry<int>("NightDurationMinutes");
        authority.ReloadServerFiles(true);
        DateTime stamp = File.GetLastWriteTimeUtc(path);
        void Edit(int minutes, DateTime time)
        {
            File.WriteAllText(path, string.Join("\n", File.ReadAllLines(path).Select(l => l.StartsWith("NightDurationMinutes") ? "NightDurationMinutes = " + minutes : l)));
            File.SetLastWriteTimeUtc(path, time);
        }
        // The edit puts back the old write time, so the unforced reload treats the file as
        // unchanged and night stays 9; the forced reload then reads 11.
        Edit(11, stamp);
        authority.ReloadServerFiles(false);
        Assert.Equal(9, night.Value);
        authority.ReloadServerFiles(true);
        Assert.Equal(11, night.Value);

        // A client that joins gets the file as it is on disk.
        Edit(13, stamp.AddSeconds(5));
        // A raw TCP client on the server port acts as a joining peer; its ZRpc is pumped with
        // Update inside the wait so the packet can arrive.
        var client = new System.Net.Sockets.TcpClient();
        client.Connect(System.Net.IPAddress.Loopback, ZNet.m_serverPort);
        using var rpc = new ZRpc(client.GetStream());
        string packet = null;
        rpc.Register<string>("DalriFen_Config", (_, text) => packet = text);
        Host.StepUntil(() => { rpc.Update(); return packet != null; });
        // The write time five seconds later marks the file as changed, so the join reloads it,
        // applies 13 and sends that same snapshot.
        Assert.Equal(13, night.Value);
        Assert.Equal(authority.Snapshot(), packet);

        // SetServerValue writes through to both the entry and the file; an unknown key or a value
        // that does not parse throws FormatException and leaves 9 in place.
        authority.SetServerValue("kag", "Time", "NightDurationMinutes", "9");
        Assert.Equal(9, night.Value);
        Assert.Contains("NightDurationMinutes = 9", File.ReadAllText(path));
        Assert.Throws<FormatException>(() => authority.SetServerValue("kag", "Time", "Nope", "1"));
        Assert.Throws<FormatException>(() => authority.SetServerValue("kag", "Time", "NightDurationMinutes", "nine"));
        Assert.Equal(9, night.Value);
    }
}
