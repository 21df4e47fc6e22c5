// Stand-in for a Helvar lighting router, a device that is not rebuilt here. A TCP server on
// 127.0.0.1 that answers the HelvarNet messages the driver sends (">...#" in, "?...=answer#" and
// "!...=code#" out) from the devices, levels, names and groups of a small text file, applies
// direct levels (C:13, C:14) and passes them on to the other clients as the bus does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HelvarRouter
{
    public class Router : IDisposable
    {
        public const int cNotFound = 1;

        private class Device
        {
            public long Type;
            public int Level;
            public string Name;
        }

        /// <summary>
        /// Every message received, as it came.
        /// </summary>
        public Action<string> onReceived;

        private readonly object mLock = new object();
        private readonly Dictionary<string, Device> mDevices = new Dictionary<string, Device>();
        private readonly SortedDictionary<int, List<string>> mGroups = new SortedDictionary<int, List<string>>();
        private readonly List<TcpClient> mClients = new List<TcpClient>();
        private TcpListener mListener;

        public Router(string file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 4 && parts[0] == @"device")
                    this.mDevices[parts[1]] = new Device { Type = long.Parse(parts[2]), Level = int.Parse(parts[3]), Name = string.Join(@" ", parts.Skip(4)) };
                else if (parts.Length >= 2 && parts[0] == @"group")
                    this.mGroups[int.Parse(parts[1])] = parts.Skip(2).ToList();
            }
        }

        public int level(string address)
        {
            lock (this.mLock)
                return this.mDevices[address].Level;
        }

        public void Start(int port)
        {
            this.mListener = new TcpListener(IPAddress.Loopback, port);
            this.mListener.Start();
            TcpListener listener = this.mListener;
            new Thread(() => this.accept(listener)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening and drops every client, as a router that is switched off.
        /// </summary>
        public void Stop()
        {
            this.mListener?.Stop();
            lock (this.mClients)
            {
                foreach (TcpClient client in this.mClients)
                    client.Close();
                this.mClients.Clear();
            }
        }

        public void Dispose()
        {
            this.Stop();
        }

        /// <summary>
        /// A typed line: ">..." goes to every client as bus traffic, "ADDRESS=LEVEL" sets a level
        /// and tells no one.
        /// </summary>
        public void typed(string line)
        {
            line = line.Trim().TrimEnd('#');
            if (line.StartsWith(@">"))
            {
                this.apply(line.Substring(1));
                this.broadcast(null, line + @"#");
            }
            else if (line.Contains('='))
            {
                string[] parts = line.Split('=');
                lock (this.mLock)
                    if (this.mDevices.TryGetValue(parts[0].Trim(), out Device device) && int.TryParse(parts[1], out int level))
                        device.Level = level;
            }
        }

        private void accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (this.mClients)
                        this.mClients.Add(client);
                    new Thread(() => this.serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void serve(TcpClient client)
        {
            StringBuilder pending = new StringBuilder();
            byte[] buffer = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    int end;
                    while ((end = pending.ToString().IndexOf('#')) >= 0)
                    {
                        string message = pending.ToString(0, end).Trim();
                        pending.Remove(0, end + 1);
                        this.onReceived?.Invoke(message);
                        if (message.StartsWith(@">"))
                            this.answer(client, message.Substring(1));
                    }
                }
            }
            catch (Exception)
            {
                // The client went away or the router was stopped.
            }
            lock (this.mClients)
                this.mClients.Remove(client);
            client.Close();
        }

        private static Dictionary<string, string> fields(string key)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string field in key.Split(','))
            {
                if (field.StartsWith(@"@"))
                    values[@"@"] = field.Substring(1);
                else if (field.Contains(':'))
                    values[field.Substring(0, field.IndexOf(':'))] = field.Substring(field.IndexOf(':') + 1);
            }
            return values;
        }

        private void answer(TcpClient client, string key)
        {
            Dictionary<string, string> values = fields(key);
            values.TryGetValue(@"@", out string address);
            values.TryGetValue(@"G", out string group);
            string result = null;
            lock (this.mLock)
            {
                this.mDevices.TryGetValue(address ?? string.Empty, out Device device);
                List<string> members = null;
                if (int.TryParse(group, out int number))
                    this.mGroups.TryGetValue(number, out members);
                switch (values.TryGetValue(@"C", out string command) ? command : string.Empty)
                {
                    case @"108":
                        result = string.Join(@",", this.mDevices.Keys.Select(x => x.Split('.')).Select(x => @"127.0." + x[0] + @"." + x[1]).Distinct());
                        break;
                    case @"100":
                        result = string.Join(@",", this.mDevices.Where(x => x.Key.StartsWith(address + @".")).Select(x => x.Value.Type + @"@" + x.Key.Split('.')[3]));
                        break;
                    case @"152":
                        result = device?.Level.ToString();
                        break;
                    case @"106":
                        result = device?.Name;
                        break;
                    case @"165":
                        result = string.Join(@",", this.mGroups.Keys);
                        break;
                    case @"164":
                        result = members == null ? null : string.Join(@",", members);
                        break;
                    case @"13":
                    case @"14":
                        this.apply(key);
                        this.broadcast(client, @">" + key + @"#");
                        return;
                    default:
                        return;
                }
            }
            this.write(client, result == null ? string.Format(@"!{0}={1}#", key, cNotFound) : string.Format(@"?{0}={1}#", key, result));
        }

        /// <summary>
        /// Sets the level of a direct level message (C:14 a device, C:13 a group).
        /// </summary>
        private void apply(string key)
        {
            Dictionary<string, string> values = fields(key);
            if (!values.TryGetValue(@"L", out string text) || !int.TryParse(text, out int level))
                return;
            values.TryGetValue(@"@", out string address);
            values.TryGetValue(@"G", out string group);
            values.TryGetValue(@"C", out string command);
            lock (this.mLock)
            {
                List<string> members = null;
                if (command == @"13" && int.TryParse(group, out int number))
                    this.mGroups.TryGetValue(number, out members);
                else if (command == @"14")
                    members = new List<string> { address };
                // The level is set at once, clamped to 0 to 100. Any fade time in the message is
                // not read, unlike a real router, which fades to the level over it.
                foreach (string member in members ?? new List<string>())
                    if (this.mDevices.TryGetValue(member ?? string.Empty, out Device device))
                        device.Level = Math.Max(0, Math.Min(100, level));
            }
        }

        private void broadcast(TcpClient from, string message)
        {
            List<TcpClient> clients;
            lock (this.mClients)
                clients = this.mClients.Where(x => x != from).ToList();
            foreach (TcpClient client in clients)
                this.write(client, message);
        }

        private void write(TcpClient client, string message)
        {
            try
            {
                byte[] data = Encoding.ASCII.GetBytes(message);
                lock (client)
                    client.GetStream().Write(data, 0, data.Length);
            }
            catch (Exception)
            {
                // A client that went away is dropped by its own reader.
            }
        }
    }
}
