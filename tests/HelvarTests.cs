/*
 * Runs SOLNOTECHelvar against a local Router serving the sample router.txt, checking discovery,
 * level changes sent to the router, levels kept current from bus traffic, explicit reads,
 * reconnection and refusal of a blank host. The constructor starts the router on a free port and
 * wires every callback into a locked event list. Tests then poll that list or light state with
 * waitFor, since results arrive asynchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using HelvarRouter;
using SOLNOTEC.Device.Helvar;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// SOLNOTECHelvar linked to the router stand-in, with the sample router.txt, on a free
    /// loopback port.
    /// </summary>
    public class HelvarTests : IDisposable
    {
        private readonly Router router = new Router(Path.Combine(AppContext.BaseDirectory, "router.txt"));
        private readonly SOLNOTECHelvar helvar = new SOLNOTECHelvar();
        private readonly List<string> events = new List<string>();
        private readonly int port;

        public HelvarTests()
        {
            // Binding to port 0 lets the OS pick a free port, which is read and released so the
            // router can listen on it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            router.Start(port);
            helvar.onBegin = () => record("begin");
            helvar.onEnd = () => record("end");
            helvar.onUpdate = light => record("update " + light.ID);
            helvar.onInvalidIP = () => record("invalid IP");
        }

        public void Dispose()
        {
            helvar.Dispose();
            router.Dispose();
        }

        /// <summary>
        /// Callbacks arrive while the test thread polls, so both record and seen lock the list.
        /// </summary>
        private void record(string item)
        {
            lock (events)
                events.Add(item);
        }

        private bool seen(string item)
        {
            lock (events)
                return events.Contains(item);
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms, about 5 s. Then it asserts once more, so a timeout fails
        /// with the condition's final value.
        /// </summary>
        private static void waitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// Discovery is complete once "end" is recorded. Single fails unless exactly one light has
        /// the address.
        /// </summary>
        private HelvarLight linked(string address)
        {
            Assert.True(helvar.Link("127.0.0.1", port));
            waitFor(() => seen("end"));
            return helvar.Lights.Single(x => x.BusAddress == address);
        }

        [Fact]
        public void LinkDiscoversLightsAndGroups()
        {
            linked("1.1.1.1");
            // One link produces exactly one begin followed by one end.
            Assert.Equal(new[] { "begin", "end" }, events.Where(x => x == "begin" || x == "end"));
            Assert.Equal(new[]
            {
                "Address.1.1.1.1 | Hall downlights | 1.1.1.1 | DALI | Dimmer | On | Level=75 | Available",
                "Address.1.1.1.2 | Porch relay | 1.1.1.2 | DALI | Relay | Off | Level=0 | Available",
                "Address.1.1.1.10 | Stair wash | 1.1.1.10 | DALI | Dimmer | On | Level=20 | Available",
                "Address.1.2.1.1 | Office | 1.2.1.1 | DALI | Dimmer | On | Level=40 | Available",
            }, helvar.Lights.Select(x => x.ToString()));
            Assert.Equal(new[] { "1.1.1.1", "1.1.1.2", "1.1.1.10" }, helvar.Groups[1]);
            Assert.Equal(new[] { "1.2.1.1" }, helvar.Groups[2]);
            Assert.Equal(2, helvar.Groups.Count);
        }

        [Fact]
        public void LightsAreSetAtTheRouter()
        {
            HelvarLight dimmer = linked("1.1.1.1");
            HelvarLight relay = helvar.Lights.Single(x => x.BusAddress == "1.1.1.2");

            // An intensity of 0.4 becomes level 40 at the router and on the light.
            dimmer.I = 0.4;
            dimmer.setI();
            waitFor(() => router.level("1.1.1.1") == 40);
            Assert.Equal(40, dimmer.Level);
            dimmer.setOff();
            waitFor(() => router.level("1.1.1.1") == 0);
            Assert.False(dimmer.isOn);
            // Switching back on restores the level held before setOff, 40, not full.
            dimmer.setOn();
            waitFor(() => router.level("1.1.1.1") == 40);

            // A relay is not dimmed: any nonzero intensity such as 0.3 drives it to 100.
            relay.I = 0.3;
            relay.setI();
            waitFor(() => router.level("1.1.1.2") == 100);
            Assert.Equal(100, relay.Level);
        }

        [Fact]
        public void BusTrafficKeepsLevelsCurrent()
        {
            HelvarLight office = linked("1.2.1.1");
            // A direct level for one device updates that light and fires onUpdate with its ID.
            router.typed(">V:1,C:14,L:10,F:0,@1.2.1.1#");
            waitFor(() => office.Level == 10 && seen("update Address.1.2.1.1"));
            // A level sent to group 1 is applied to every light in the 1.1.1.x group.
            router.typed(">V:1,C:13,G:1,L:0#");
            waitFor(() => helvar.Lights.Where(x => x.BusAddress.StartsWith("1.1.1.")).All(x => x.Level == 0));

            // This changes the router's level without announcing it. The next message carries no
            // level, so the light must be read back to reach 55.
            router.typed("1.2.1.1=55");
            router.typed(">V:1,C:12,@1.2.1.1,S:1#");
            waitFor(() => office.Level == 55);

            // A recall with a fade is read again once the fade is over.
            router.typed(">V:1,C:11,G:2,S:1,F:100#");
            // Checking at about 800 ms that the level is still 55 shows the read-back is deferred
            // until the fade ends, not done at once. The final waitFor allows up to 5 s more.
            Thread.Sleep(500);
            router.typed("1.2.1.1=65");
            Thread.Sleep(300);
            Assert.Equal(55, office.Level);
            waitFor(() => office.Level == 65);
        }

        [Fact]
        public void ReadGroupAndRefreshPickUpSilentChanges()
        {
            HelvarLight office = linked("1.2.1.1");
            HelvarLight hall = helvar.Lights.Single(x => x.BusAddress == "1.1.1.1");
            // Each silent change is picked up only through the explicit read that follows it: a
            // single device, a whole group, then a full refresh.
            router.typed("1.2.1.1=5");
            helvar.readLevel("1.2.1.1");
            waitFor(() => office.Level == 5);
            router.typed("1.1.1.1=6");
            helvar.readGroup(1);
            waitFor(() => hall.Level == 6);
            router.typed("1.1.1.1=7");
            helvar.refresh();
            waitFor(() => hall.Level == 7);
        }

        [Fact]
        public void LostLinkMarksLightsUnavailableUntilTheRouterIsBack()
        {
            linked("1.1.1.1");
            // Stopping the router must mark every light unavailable and drop the connection flag.
            router.Stop();
            waitFor(() => helvar.Lights.All(x => !x.isAvailable) && !helvar.isConnected);
            // The router restarts on the same port without a new Link call. Reconnection must
            // restore availability while keeping four lights, with no duplicates.
            router.Start(port);
            waitFor(() => helvar.Lights.Count == 4 && helvar.Lights.All(x => x.isAvailable));
        }

        [Fact]
        public void EmptyHostIsRefused()
        {
            // A whitespace host is rejected before Link returns, so the callback is checked
            // without waiting and no lights are created.
            Assert.False(helvar.Link(" ", port));
            Assert.True(seen("invalid IP"));
            Assert.False(helvar.isConnected);
            Assert.Empty(helvar.Lights);
        }
    }
}
