// Stand-in for the host's SQL Server database: SQL Server's wire protocol (TDS 7.4) on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Answers the pre-login and login of System.Data.SqlClient without encryption, then runs each SQL
    /// batch on the LookupTable. Batches are served one at a time.
    /// </summary>
    public class Server
    {
        private const int PacketSize = 4096;
        private const byte PreLoginPacket = 0x12, LoginPacket = 0x10, BatchPacket = 0x01, ReplyPacket = 0x04;
        private const byte EndOfMessage = 0x01;
        private const ushort DoneCount = 0x0010, DoneError = 0x0002;
        private static readonly byte[] ServerVersion = { 11, 0, 0x08, 0x34 };
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public Server()
        {
            Table = new LookupTable();
        }

        public LookupTable Table { get; private set; }

        /// <summary>
        /// Data Source=127.0.0.1,PORT once started.
        /// </summary>
        public string ConnectionString { get; private set; }

        /// <summary>
        /// Starts listening on 127.0.0.1 until the process ends.
        /// </summary>
        public void Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            ConnectionString = string.Format("Data Source=127.0.0.1,{0}", ((IPEndPoint)listener.LocalEndpoint).Port);
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start(listener);
        }

        private void Listen(object state)
        {
            TcpListener listener = (TcpListener)state;
            while (true)
            {
                Thread thread = new Thread(Serve);
                thread.IsBackground = true;
                thread.Start(listener.AcceptTcpClient());
            }
        }

        /// <summary>
        /// Answers each message of one connection until the client closes it.
        /// </summary>
        private void Serve(object state)
        {
            TcpClient client = (TcpClient)state;
            try
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    switch (type)
                    {
                        case PreLoginPacket:
                            WriteMessage(stream, PreLogin());
                            break;
                        case LoginPacket:
                            WriteMessage(stream, LoginAck());
                            break;
                        case BatchPacket:
                            // The statement follows the ALL_HEADERS block, whose first 4 bytes give its length.
                            int headers = BitConverter.ToInt32(message, 0);
                            WriteMessage(stream, Batch(Encoding.Unicode.GetString(message, headers, message.Length - headers)));
                            break;
                        default:
                            WriteMessage(stream, Error(string.Format("The stand-in serves SQL batches only, not packets of type 0x{0:X2}.", type)));
                            break;
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// The payload of one message, read to the packet with the end-of-message status; null when the
        /// connection closed.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - header.Length];
                if (!ReadFully(stream, body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & EndOfMessage) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, got; read < buffer.Length; read += got)
            {
                if ((got = stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends a reply as packets of at most PacketSize bytes, the last with the end-of-message status.
        /// </summary>
        private static void WriteMessage(Stream stream, byte[] reply)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, reply.Length - offset);
                byte[] packet = new byte[size + 8];
                packet[0] = ReplyPacket;
                packet[1] = offset + size == reply.Length ? EndOfMessage : (byte)0;
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Buffer.BlockCopy(reply, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < reply.Length);
        }

        /// <summary>
        /// The option table (token, big-endian offset and length) then the options: VERSION,
        /// ENCRYPTION not supported, INSTOPT, THREADID, MARS off.
        /// </summary>
        private static byte[] PreLogin()
        {
            byte[][] options = { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[4], new byte[] { 0x00 } };
            MemoryStream reply = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int token = 0; token < options.Length; token++)
            {
                reply.Write(new[] { (byte)token, (byte)(offset >> 8), (byte)offset, (byte)(options[token].Length >> 8), (byte)options[token].Length }, 0, 5);
                offset += options[token].Length;
            }
            reply.WriteByte(0xFF);
            foreach (byte[] option in options)
            {
                reply.Write(option, 0, option.Length);
            }
            return reply.ToArray();
        }

        /// <summary>
        /// LOGINACK for TDS 7.4 (any login is accepted), then DONE.
        /// </summary>
        private static byte[] LoginAck()
        {
            MemoryStream ack = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(ack);
            writer.Write((byte)0x01);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteText(writer, "SQL Server stand-in", false);
            writer.Write(ServerVersion);
            return Tokens(w => Token(w, 0xAD, ack.ToArray()), w => Done(w, 0, 0));
        }

        /// <summary>
        /// Runs one statement: a SELECT answers COLMETADATA, a ROW per row and DONE with the count;
        /// INSERT and UPDATE answer DONE with the count; a failure answers ERROR and DONE with the
        /// error status.
        /// </summary>
        private byte[] Batch(string sql)
        {
            List<Dictionary<string, string>> rows;
            int count;
            try
            {
                lock (Table)
                {
                    rows = Table.Execute(sql, out count);
                }
            }
            catch (ArgumentException e)
            {
                return Error(e.Message);
            }
            if (rows == null)
            {
                return Tokens(w => Done(w, DoneCount, count));
            }
            return Tokens(w =>
            {
                w.Write((byte)0x81);
                w.Write((ushort)LookupTable.Columns.Length);
                foreach (string column in LookupTable.Columns)
                {
                    w.Write(0u);
                    w.Write((ushort)0x0001);
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                    WriteText(w, column, false);
                }
                foreach (Dictionary<string, string> row in rows)
                {
                    w.Write((byte)0xD1);
                    foreach (string column in LookupTable.Columns)
                    {
                        if (row[column] == null)
                        {
                            w.Write((ushort)0xFFFF);
                        }
                        else
                        {
                            byte[] value = Encoding.Unicode.GetBytes(row[column]);
                            w.Write((ushort)value.Length);
                            w.Write(value);
                        }
                    }
                }
            }, w => Done(w, DoneCount, count));
        }

        /// <summary>
        /// ERROR (number 50000, class 16), which the client raises as a SqlException, then DONE with the
        /// error status.
        /// </summary>
        private static byte[] Error(string message)
        {
            MemoryStream error = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(error);
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            WriteText(writer, message, true);
            WriteText(writer, "127.0.0.1", false);
            WriteText(writer, string.Empty, false);
            writer.Write(1);
            return Tokens(w => Token(w, 0xAA, error.ToArray()), w => Done(w, DoneError, 0));
        }

        private static byte[] Tokens(params Action<BinaryWriter>[] tokens)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply);
            foreach (Action<BinaryWriter> token in tokens)
            {
                token(writer);
            }
            return reply.ToArray();
        }

        private static void Token(BinaryWriter writer, byte token, byte[] body)
        {
            writer.Write(token);
            writer.Write((ushort)body.Length);
            writer.Write(body);
        }

        private static void Done(BinaryWriter writer, ushort status, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(count);
        }

        /// <summary>
        /// UTF-16 text after its length in characters: one byte (B_VARCHAR) or two (US_VARCHAR).
        /// </summary>
        private static void WriteText(BinaryWriter writer, string text, bool twoByteLength)
        {
            if (twoByteLength)
            {
                writer.Write((ushort)text.Length);
            }
            else
            {
                writer.Write((byte)text.Length);
            }
            writer.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
