/*
 * Runs one SpotService in process for the whole test collection and talks to it over a socket. The
 * constructor clears the port in the registry, starts the service, polls until the service writes
 * its port, then connects a client peer named "service". Send encrypts the payload with the TEA
 * key, sends it, takes the next packet the Answers listener queued, checks its command byte and
 * parses its JSON into SocketCmdResult. Send assumes one request at a time, since the next queued
 * packet is taken as the answer.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Spot.Common;
using Spot.Common.Wrappers;
using Spot.Sockets;
using SpotWin32Service;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// Starts the service as mono-service would, and connects to it as its clients do: the port
    /// from the registry, the Spot socket client and the service's TEA key.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    public class ServiceFixture : IDisposable
    {
        public const string LauncherKey = @"SOFTWARE\GartaNexTechnologies\Launcher";
        public static readonly TEA Tea = new TEA("Please enter here your installer code");

        /// <summary>
        /// Exposes the protected OnStart and OnStop so the service runs without a service host.
        /// </summary>
        private class StartableService : SpotService
        {
            public void Start() => OnStart(null);
            public void StopService() => OnStop();
        }

        private class Answers : ISocketServerListener
        {
            /// <summary>
            /// Send blocks on this queue until the listener thread adds an answer.
            /// </summary>
            public readonly BlockingCollection<LauncherPacket> Packets = new BlockingCollection<LauncherPacket>();
            public void ServerStatus(bool ready) { }
            public void SocketStatus(string peerId, bool connected) { }
            public void SocketReceive(string peerId, LauncherPacket packet) => Packets.Add(packet);
        }

        private readonly StartableService _service;
        private readonly Answers _answers = new Answers();
        private readonly SocketServer _client;

        public ServiceFixture()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LauncherKey))
            {
                // Removing the old port makes the poll below wait for the one this service writes.
                key.DeleteValue("ListenPort", false);
            }

            _service = new StartableService();
            _service.Start();
            int port = 0;
            // Up to 100 tries 100 ms apart; if no port appears, port stays 0.
            for (int i = 0; i < 100 && port == 0; i++)
            {
                Thread.Sleep(100);
                // A missing key or value reads as 0.
                port = Convert.ToInt32(Registry.LocalMachine.OpenSubKey(LauncherKey)?.GetValue("ListenPort") ?? 0);
            }

            _client = new SocketServer(new SpotSocketsLoggerWrapper(), _answers, "test-client", new SocketFactory(), new PeerThreadFactory(), new ConcurrentDictionary<string, PeerThread>());
            // The peer id "service" is the one Send addresses.
            _client.ConnectClient("service", "127.0.0.1", port);
        }

        public SocketCmdResult Send(LauncherServiceCmd cmd, string payload)
        {
            return Send(cmd, Tea.Encrypt(payload));
        }

        public SocketCmdResult Send(LauncherServiceCmd cmd, byte[] data)
        {
            Assert.True(_client.Send("service", cmd, data));
            // Waits up to 60000 ms for an answer.
            Assert.True(_answers.Packets.TryTake(out LauncherPacket answer, 60000), "no answer to " + cmd);
            Assert.Equal((byte)cmd, answer.Cmd);
            return JsonConvert.DeserializeObject<SocketCmdResult>(Encoding.UTF8.GetString(answer.Data));
        }

        public void Dispose()
        {
            _client.Stop();
            _service.StopService();
        }
    }
}
