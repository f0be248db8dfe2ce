/*
 * Job 10: a headless dedicated server, the example's, runs as a child process on a free loopback
 * port, and this process joins it as a client at the forge.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using ForgeOfDestiny.Example;
using ForgeOfDestiny.Networking;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ForgeOfDestiny.Tests;

/// <summary>
/// Each fact starts its own server process and joins it as a client. The static _synced flag is
/// shared by both facts, and the static constructor is what sets it, which is why Join clears it
/// before building a world.
/// </summary>
public class NetworkTests
{
    /// <summary>
    /// Owns the child process for one test: it picks a free loopback port, starts the example build
    /// in server mode on that port, and blocks until the child prints "Listening on". Dispose kills
    /// the process and waits for it, so a using block ends the server even when an assertion fails.
    /// </summary>
    private sealed class Server : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// The output event fills this builder on a thread-pool thread, so every append and every
        /// read locks on it.
        /// </summary>
        private readonly StringBuilder _output = new();
        internal readonly int Port;

        internal Server()
        {
            // Binding to port 0 lets the operating system choose a free port; the listener is
            // stopped again so the child can bind that same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Runs from the test output folder so the relative DLL path resolves; standard output
            // is redirected, which needs UseShellExecute off, so the test can see in the log when
            // the server is ready.
            var start = new ProcessStartInfo("dotnet", $"ForgeOfDestiny.Example.dll server {Port} 127.0.0.1")
            {
                WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, UseShellExecute = false
            };
            _process = Process.Start(start);
            // line.Data is null when the stream closes; AppendLine(null) then adds only a newline.
            _process.OutputDataReceived += (_, line) => { lock (_output) _output.AppendLine(line.Data); };
            // Reading starts after the handler is attached, so no early line is lost.
            _process.BeginOutputReadLine();
            // Polls every 50 ms for up to 60 seconds of real time; the assertion after the loop
            // turns a timeout into a failure that shows the captured output.
            var clock = Stopwatch.StartNew();
            while (!Output.Contains("Listening on") && clock.Elapsed < TimeSpan.FromSeconds(60)) System.Threading.Thread.Sleep(50);
            Assert.Contains("Listening on", Output);
        }

        internal string Output { get { lock (_output) return _output.ToString(); } }

        public void Dispose()
        {
            // Kill followed by WaitForExit makes sure the process is gone before the next test,
            // which runs only after this one, starts another server.
            _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// Holds InitialSynchronization from the latest configuration-sync event, so a later event that
    /// is not an initial sync sets it back to false.
    /// </summary>
    private static bool _synced;

    /// <summary>
    /// Subscribed once, when the class is first used; subscribing in every test would stack up
    /// handlers on the static event.
    /// </summary>
    static NetworkTests() => SynchronizationManager.OnConfigurationSynchronized += (_, args) => _synced = args.InitialSynchronization;

    /// <summary>Joins the server as a second session, standing where the server will record the character.</summary>
    private static Session Join(Server server, Vector3 at, bool waitForSync = true)
    {
        // Built without the example world so the world can be built below with client network
        // settings instead.
        var session = new Session(world: false);
        // Cleared before the connection so a sync left over from an earlier session cannot satisfy
        // the wait below.
        _synced = false;
        // The callback turns the built network component into a client with session ID 2, pointed
        // at the server's port on loopback.
        session.World = World.Build(net => (net.m_isServer, net.m_sessionID, net.m_port, net.m_address) = (false, 2, server.Port, "127.0.0.1"));
        session.Player.transform.position = at;
        // Sets both the local transform and the networked object's stored position, so the two
        // agree at the join point.
        session.Player.GetComponent<ZNetView>().GetZDO().SetPosition(at);
        // With waitForSync false the caller can act before the settings have synchronized.
        if (waitForSync) Assert.True(World.FramesUntil(() => _synced));
        World world = session.World;
        // The same stock the upgrade tests use: a quality-4 iron sword, 40 iron, two idols and two
        // trophies.
        world.Give("SwordIron", quality: 4);
        world.Give("Iron", 40);
        world.Give("Upgrader2Weapon", 2);
        world.Give("TrophyDraugr", 2);
        return session;
    }

    /// <summary>
    /// First throws if the inventory holds no iron sword.
    /// </summary>
    private static ItemDrop.ItemData Sword(Session session) => session.Inventory.GetAllItems().First(item => item.m_shared.m_name == "Iron sword");

    /// <summary>
    /// Presses upgrade and waits up to 150 frames for either a message (a refusal) or spent iron
    /// (an accepted request). One more frame then lets a message that follows the payment arrive,
    /// and the last message, or null, is returned.
    /// </summary>
    private static string Upgrade(Session session)
    {
        session.Player.m_messages.Clear();
        session.World.PressUpgrade(Sword(session));
        World.FramesUntil(() => session.Player.m_messages.Count > 0 || session.Inventory.CountItems("Iron") < 40, 150);
        World.Frames(1);
        return session.Player.m_messages.LastOrDefault();
    }

    [Fact]
    public void TheServerRollsAndApprovesUpgradesAndRestorationsForAClient()
    {
        using var server = new Server();
        // Removes carriage returns so the "\n" check works whatever line endings the child process
        // writes.
        Assert.Contains("Components: ForgeOfDestinyPlugin\n", server.Output.Replace("\r", ""));
        using var session = Join(server, Vector3.zero);
        ItemDrop.ItemData sword = Sword(session);
        Upgrade(session);
        bool damaged = sword.m_customData.ContainsKey("ForgeOfDestiny.Damaged");
        // The server rolls the outcome, so three results pass: one level (5, not damaged), a
        // double success (6), or a failure that marked the sword damaged and left it at quality 4.
        Assert.True(sword.m_quality == 5 && !damaged || sword.m_quality == 6 || sword.m_quality == 4 && damaged, $"{sword.m_quality} {damaged}");
        // Payment does not depend on the roll: 2 of the 40 iron, one of the two idols and one of
        // the two trophies.
        Assert.Equal((38, 1, 1), (session.Inventory.CountItems("Iron"), session.Inventory.CountItems("Battle idol 2"), session.Inventory.CountItems("Draugr trophy")));

        // Marks the sword damaged by hand, so restoration is tested whatever the roll gave.
        sword.m_customData["ForgeOfDestiny.Damaged"] = "true";
        session.World.Give("Wood", 1);
        // Clicks the repair tab button that sits beside the upgrade tab; a frame passes so the
        // panel updates before the craft button is pressed.
        session.World.Gui.m_tabUpgrade.transform.parent.Find("ForgeOfDestiny.RepairTab").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        World.Frames(1);
        session.World.Gui.m_craftButton.onClick.Invoke();
        // Restoration shows as the damage marker disappearing within 100 frames.
        Assert.True(World.FramesUntil(() => !sword.m_customData.ContainsKey("ForgeOfDestiny.Damaged"), 100));
        Assert.Equal("Item restored.", session.Player.m_messages.Last());
    }

    [Fact]
    public void TheClientShowsWhyTheServerDidNotApprove()
    {
        using var server = new Server();
        // The character joins away from the forge and walks up to it; the server keeps it where it joined.
        using var session = Join(server, new Vector3(20f, 0f, 0f), waitForSync: false);
        // Disabling the network component stops its updates, so no synchronization has arrived
        // when the first press is made.
        session.World.Net.enabled = false;
        // Only the local transform moves; the server still holds the position 20 units away from
        // the forge, where the character joined.
        session.Player.transform.position = Vector3.zero;
        Assert.Equal("The forge is waiting for the server.", Upgrade(session));
        session.World.Net.enabled = true;
        // After re-enabling, the initial sync must finish before the declined case can be tested.
        Assert.True(World.FramesUntil(() => _synced));

        Assert.Equal("The server declined this forge operation.", Upgrade(session));
        // Changing a forge setting locally between requests produces the settings-changed reply
        // instead of an upgrade.
        session.Set("Forge", "MaxItemLevel", 29);
        Assert.Equal("Forge settings changed. Try again.", Upgrade(session));

        // Winds the client's private static request counter back by one, so the next press reuses
        // an earlier sequence number and gets no reply.
        FieldInfo sequence = typeof(ForgeClient).GetField("_sequence", BindingFlags.NonPublic | BindingFlags.Static);
        sequence.SetValue(null, (long)sequence.GetValue(null) - 1);
        session.Player.m_messages.Clear();
        var clock = Stopwatch.StartNew();
        session.World.PressUpgrade(Sword(session));
        // The condition is never true, so this only runs 60 frames; the next assertion checks that
        // no message came early.
        World.FramesUntil(() => false, 60);
        Assert.Empty(session.Player.m_messages);
        // The client gives up ten seconds of real time after the press, however many frames ran.
        Assert.True(World.FramesUntil(() => session.Player.m_messages.Count > 0, 1500));
        // 9.9 s allows a little tolerance below the ten-second limit, and 20 s bounds how late the
        // timeout may come.
        Assert.InRange(clock.Elapsed.TotalSeconds, 9.9, 20);
        Assert.Equal("The forge request timed out.", session.Player.m_messages.Single());
        // A timed-out request spends nothing: quality 4, 40 iron and two idols, as at the join.
        Assert.Equal((4, 40, 2), (Sword(session).m_quality, session.Inventory.CountItems("Iron"), session.Inventory.CountItems("Battle idol 2")));
    }
}
