/*
 * Relays Orbitron tracking data from a DDE advise link to a local MQTT broker and to the driver
 * panel. The constructor sets up the DDE link through ConfigDDE and then connects MQTT. Each
 * advise update goes through GotDDEData to ParseOrbitron, and a successful parse goes on to
 * SendMqtt and UpdateUI. Errors are shown by writing a message into Program.MainWnd.TargetObject,
 * so MainWnd must be set before an instance is created.
 */
using System;
using NDde.Client;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using System.Text;
using System.Globalization;

namespace SDRSharpDriverDDE
{
    class DDE
    {
        public DdeClient clientDDE;
        public MqttClient clientMqtt;

        public DDE()
        {
            Console.WriteLine("Starting DDE thread...");
            ConfigDDE();
            // Connect to local MQTT server
            string serverAddress = "127.0.0.1";
            clientMqtt = new MqttClient(serverAddress);
            try {
                // If this fails, clientMqtt stays unconnected and SendMqtt skips every publish.
                clientMqtt.Connect("OrbitronDDESender");
            }
            catch (Exception)
            {
                Program.MainWnd.TargetObject = "Error connecting to MQTT";
            }
        }

        /// <summary>
        /// Disconnects only if still connected; once Dispose has run, GC.SuppressFinalize keeps
        /// this from running.
        /// </summary>
        ~DDE()
        {
            if (clientMqtt.IsConnected) {
                clientMqtt.Disconnect();
            }
        }

        public void Dispose()
        {
            if (clientMqtt.IsConnected) {
                clientMqtt.Disconnect();
            }
            GC.SuppressFinalize(this);
        }

        public void ConfigDDE()
        {
            // Remove any existing DDE client
            if (clientDDE != null) {
                if (clientDDE.IsConnected) { 
                    clientDDE.Disconnect(); 
                    clientDDE.Dispose(); 
                }
                clientDDE = null;
            }
            // Get configuration
            var tuple = GetDDEInfo();
            string sServer = tuple.Item1;
            string sTopic = tuple.Item2;
            string sItem = tuple.Item3;
            // Create and setup client
            clientDDE = new DdeClient(sServer, sTopic);
            // Try to connect to server
            try {
                clientDDE.Connect();
                // Try to start advice link
                clientDDE.StartAdvise(sItem, 1, true, 10000);
                clientDDE.Advise += new EventHandler<DdeAdviseEventArgs>(GotDDEData);
            }
            catch (NDde.DdeException)
            {
                Program.MainWnd.TargetObject = "Error connecting to Orbitron";
            }
        }

        public Tuple<string, string, string> GetDDEInfo()
        {
            return Tuple.Create("Orbitron", "Tracking", "TrackingData");
        }

        void GotDDEData(object sender, DdeAdviseEventArgs args)
        {
            Tuple<string, double, double, int> adviceData = ParseOrbitron(args.Text);
            if (adviceData != null) {
                SendMqtt(adviceData);
                UpdateUI(adviceData);
            }
        }

        /// <summary>
        /// Expects space-separated tokens, for example "SNNOAA_19 AZ123.4 EL10.5 DN137100000",
        /// which gives ("NOAA 19", 123.4, 10.5, 137100000). Fewer than four tokens, a bad number or
        /// a downlink above Int32.MaxValue throws, shows the error text and returns null, so
        /// GotDDEData drops that update.
        /// </summary>
        Tuple<string, double, double, int> ParseOrbitron(string ddeText)
        {
            try
            {
                string[] tuples = ddeText.Split(' ');
                string objName =  tuples[0].Replace("SN", "").Replace("_", " ");
                double azimuth = Double.Parse(tuples[1].Replace("AZ", ""), CultureInfo.InvariantCulture);
                double elevation = Double.Parse(tuples[2].Replace("EL", ""), CultureInfo.InvariantCulture);
                // Unlike azimuth and elevation, the downlink is parsed with the current culture.
                int downlink = Int32.Parse(tuples[3].Replace("DN", ""));
                return Tuple.Create(objName, azimuth, elevation, downlink);
            }
            catch (Exception)
            {
                Program.MainWnd.TargetObject = "Error parsing DDE data";
            }
            return null;
        }

        void UpdateUI(Tuple<string, double, double, int> ddeData)
        {
            Program.MainWnd.TargetObject = ddeData.Item1;
            Program.MainWnd.TargetAzimuth = ddeData.Item2.ToString();
            Program.MainWnd.TargetElevation = ddeData.Item3.ToString();
            Program.MainWnd.TargetDownlink = ddeData.Item4.ToString();
        }

        void SendMqtt(Tuple<string, double, double, int> ddeData)
        {
            if (!clientMqtt.IsConnected) {
                return;
            }
            // Values go out as UTF-8 text with QoS 2 and the retain flag, so a subscriber that
            // connects later still gets the last position.
            clientMqtt.Publish("/OrbitronDDE/Object", Encoding.UTF8.GetBytes(ddeData.Item1), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);
            clientMqtt.Publish("/OrbitronDDE/Azimuth", Encoding.UTF8.GetBytes(ddeData.Item2.ToString(CultureInfo.InvariantCulture)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);
            clientMqtt.Publish("/OrbitronDDE/Elevation", Encoding.UTF8.GetBytes(ddeData.Item3.ToString(CultureInfo.InvariantCulture)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);
            clientMqtt.Publish("/OrbitronDDE/Downlink", Encoding.UTF8.GetBytes(ddeData.Item4.ToString()), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);
        }
    }
}
