// Stand-in for the PHD2 guiding client guider.Guider, which no registry serves. It talks to PHD2's
// event server for real: TCP port 4400 + instance - 1, one JSON object a line. PHD2 sends events
// ({"Event":...}) and answers each request {"method","params","id"} with {"result"} or {"error"}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace guider
{
    public class GuiderException : Exception
    {
        public GuiderException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Whether the settling started by the last Guide or Dither has ended.
    /// </summary>
    public class SettleProgress
    {
        /// <summary>
        /// Only Done is kept here; the SettleProgress of PHD2's client sample also carries
        /// distance, times, status and error.
        /// </summary>
        public bool Done;
    }

    public class Guider : IDisposable
    {
        private const int ResponseTimeoutMs = 30000;

        private readonly string host;
        private readonly uint instance;
        private readonly object sync = new object();
        private readonly Dictionary<int, JObject> responses = new Dictionary<int, JObject>();
        private TcpClient client;
        private StreamWriter writer;
        private int lastId;
        private bool settleDone;

        private Guider(string host, uint instance)
        {
            this.host = host;
            this.instance = instance;
        }

        public static Guider Factory(string host, uint instance)
        {
            return new Guider(host, instance);
        }

        public void Connect()
        {
            lock (sync)
            {
                if (client != null && client.Connected)
                {
                    return;
                }
            }
            Close();

            TcpClient newClient = new TcpClient(host, (int)(4400 + instance - 1));
            NetworkStream stream = newClient.GetStream();
            lock (sync)
            {
                client = newClient;
                writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
            }
            Thread reader = new Thread(() => ReadMessages(newClient, new StreamReader(stream, Encoding.UTF8)));
            reader.IsBackground = true;
            reader.Start();
        }

        public void Close()
        {
            lock (sync)
            {
                if (client != null)
                {
                    client.Close();
                    client = null;
                    writer = null;
                }
                Monitor.PulseAll(sync);
            }
        }

        public void Dispose()
        {
            Close();
        }

        public bool IsGuiding()
        {
            // Only the Guiding state counts here; PHD2's client sample also treats LostLock as
            // guiding.
            return (string)Call("get_app_state", null) == "Guiding";
        }

        public void Guide(double settlePixels, double settleTime, double settleTimeout)
        {
            JObject parameters = new JObject(
                new JProperty("settle", Settle(settlePixels, settleTime, settleTimeout)),
                new JProperty("recalibrate", false));
            StartSettling("guide", parameters);
        }

        public void Dither(double ditherPixels, double settlePixels, double settleTime, double settleTimeout)
        {
            JObject parameters = new JObject(
                new JProperty("amount", ditherPixels),
                new JProperty("raOnly", false),
                new JProperty("settle", Settle(settlePixels, settleTime, settleTimeout)));
            StartSettling("dither", parameters);
        }

        public bool IsSettling()
        {
            return (bool)Call("get_settling", null);
        }

        public SettleProgress CheckSettling()
        {
            lock (sync)
            {
                if (settleDone)
                {
                    return new SettleProgress { Done = true };
                }
            }
            return new SettleProgress { Done = !IsSettling() };
        }

        public void StopCapture(uint timeoutSeconds)
        {
            Call("stop_capture", null);
            for (uint second = 0; second < timeoutSeconds; second++)
            {
                if ((string)Call("get_app_state", null) == "Stopped")
                {
                    return;
                }
                Thread.Sleep(1000);
            }
            throw new GuiderException("PHD2 did not stop capturing within " + timeoutSeconds + " s");
        }

        public string GetEquipmentProfile()
        {
            return (string)Call("get_profile", null)["name"];
        }

        public void ConnectEquipment(string profileName)
        {
            if ((string)Call("get_profile", null)["name"] != profileName)
            {
                JToken profile = null;
                foreach (JToken candidate in Call("get_profiles", null))
                {
                    if ((string)candidate["name"] == profileName)
                    {
                        profile = candidate;
                    }
                }
                if (profile == null)
                {
                    throw new GuiderException("Invalid PHD2 profile name: " + profileName);
                }
                // A profile can only be selected while the equipment is disconnected.
                Call("set_connected", new JArray(false));
                Call("set_profile", new JObject(new JProperty("id", profile["id"])));
            }
            if (!(bool)Call("get_connected", null))
            {
                Call("set_connected", new JArray(true));
            }
        }

        private static JObject Settle(double pixels, double time, double timeout)
        {
            return new JObject(new JProperty("pixels", pixels), new JProperty("time", time), new JProperty("timeout", timeout));
        }

        private void StartSettling(string method, JObject parameters)
        {
            lock (sync)
            {
                settleDone = false;
            }
            Call(method, parameters);
        }

        private JToken Call(string method, JToken parameters)
        {
            lock (sync)
            {
                if (writer == null)
                {
                    throw new GuiderException("Not connected to PHD2");
                }
                int id = ++lastId;
                JObject request = new JObject(new JProperty("method", method), new JProperty("id", id));
                if (parameters != null)
                {
                    request.Add("params", parameters);
                }
                writer.WriteLine(request.ToString(Formatting.None));

                DateTime deadline = DateTime.Now.AddMilliseconds(ResponseTimeoutMs);
                while (!responses.ContainsKey(id))
                {
                    int wait = (int)(deadline - DateTime.Now).TotalMilliseconds;
                    if (writer == null || wait <= 0)
                    {
                        throw new GuiderException("No answer from PHD2 to " + method);
                    }
                    Monitor.Wait(sync, wait);
                }
                JObject response = responses[id];
                responses.Remove(id);
                if (response["error"] != null)
                {
                    throw new GuiderException((string)response["error"]["message"]);
                }
                return response["result"];
            }
        }

        private void ReadMessages(TcpClient source, StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    JObject message;
                    try
                    {
                        message = JObject.Parse(line);
                    }
                    catch (JsonException)
                    {
                        continue;
                    }
                    lock (sync)
                    {
                        if (message["jsonrpc"] != null && message["id"] != null)
                        {
                            responses[(int)message["id"]] = message;
                            Monitor.PulseAll(sync);
                        }
                        else if ((string)message["Event"] == "SettleDone")
                        {
                            // The event's Status and Error are dropped here, so a failed settle
                            // also counts as done, unlike PHD2's client sample, which reports the
                            // failure through SettleProgress.
                            settleDone = true;
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (sync)
            {
                if (client == source)
                {
                    client = null;
                    writer = null;
                }
                Monitor.PulseAll(sync);
            }
        }
    }
}
