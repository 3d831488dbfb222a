// Stand-in for the M2Mqtt package: a small MQTT 3.1.1 client over TCP port 1883.
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgBase
    {
        public const byte QOS_LEVEL_EXACTLY_ONCE = 2;
    }
}

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        string brokerHostName;
        BinaryReader reader;
        ushort packetId;

        public MqttClient(string brokerHostName)
        {
            this.brokerHostName = brokerHostName;
        }

        public bool IsConnected { get; private set; }

        public void Connect(string clientId)
        {
            reader = new BinaryReader(new TcpClient(brokerHostName, 1883).GetStream());
            // Level 4, clean session, no keep-alive
            Send(0x10, Concat(EncodeString("MQTT"), new byte[] { 4, 2, 0, 0 }, EncodeString(clientId)));
            if (Read()[1] != 0) {
                throw new IOException();
            }
            IsConnected = true;
        }

        /// <summary>
        /// This stub blocks until the QoS 2 exchange finishes and returns nothing, whereas M2Mqtt's
        /// Publish returns the message id and completes the handshake in the background.
        /// </summary>
        public void Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            packetId = (ushort)(packetId % 65535 + 1);
            byte[] id = { (byte)(packetId >> 8), (byte)packetId };
            Send(0x30 | qosLevel << 1 | (retain ? 1 : 0), Concat(EncodeString(topic), id, message));
            if (qosLevel == 2) {
                Read();
                Send(0x62, id);
                Read();
            }
        }

        public void Disconnect()
        {
            Send(0xE0, new byte[0]);
            reader.Close();
            IsConnected = false;
        }

        void Send(int header, byte[] body)
        {
            var packet = new MemoryStream();
            packet.WriteByte((byte)header);
            int length = body.Length;
            do {
                packet.WriteByte((byte)(length % 128 | (length > 127 ? 128 : 0)));
                length /= 128;
            } while (length > 0);
            packet.Write(body, 0, body.Length);
            packet.WriteTo(reader.BaseStream);
        }

        byte[] Read()
        {
            reader.ReadByte();
            int length = 0;
            for (int shift = 0, b = 128; b > 127; shift += 7) {
                b = reader.ReadByte();
                length |= (b & 127) << shift;
            }
            return reader.ReadBytes(length);
        }

        static byte[] EncodeString(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return Concat(new byte[] { (byte)(bytes.Length >> 8), (byte)bytes.Length }, bytes);
        }

        static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }
    }
}
