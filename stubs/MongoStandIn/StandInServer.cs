// Stand-in for a MongoDB server, which cannot be had here: the wire protocol part.
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MongoStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1 and answers the driver's first hello (OP_QUERY, answered by
    /// OP_REPLY) and every message after it (OP_MSG), one thread per connection.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;

        private readonly TcpListener _listener;
        private readonly CommandHandler _commandHandler;
        private int _requestId = 0;
        private int _connectionId = 0;

        public StandInServer(int port, TextWriter log = null)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _commandHandler = new CommandHandler(log);
        }

        /// <summary>
        /// The port listened on; with port 0 given, the one the system chose.
        /// </summary>
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptConnections) { IsBackground = true }.Start();
        }

        private void AcceptConnections()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    int connectionId = Interlocked.Increment(ref _connectionId);
                    new Thread(() => Serve(client, connectionId)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client, int connectionId)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte[] header;
                    while ((header = ReadExactly(stream, 16)) != null)
                    {
                        int messageLength = BitConverter.ToInt32(header, 0);
                        int requestId = BitConverter.ToInt32(header, 4);
                        int opCode = BitConverter.ToInt32(header, 12);
                        byte[] body = ReadExactly(stream, messageLength - 16);
                        if (body == null)
                        {
                            break;
                        }
                        // Opcodes other than OP_QUERY and OP_MSG, OP_COMPRESSED among them, end
                        // the connection here. A MongoDB server also accepts compressed messages
                        // once compression has been negotiated.
                        byte[] reply = opCode == OpQuery ? AnswerQuery(body, requestId, connectionId)
                            : opCode == OpMsg ? AnswerMessage(body, requestId, connectionId)
                            : null;
                        if (reply == null)
                        {
                            break;
                        }
                        if (reply.Length > 0)
                        {
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// OP_QUERY: flags, full collection name, skip, return count, then the command.
        /// </summary>
        private byte[] AnswerQuery(byte[] body, int requestId, int connectionId)
        {
            int position = 4;
            string fullCollectionName = ReadCString(body, ref position);
            position += 8;
            BsonDocument command = ReadDocument(body, ref position);
            string database = fullCollectionName.Substring(0, fullCollectionName.IndexOf('.'));
            BsonDocument answer = _commandHandler.Run(database, command, connectionId);

            byte[] answerBytes = answer.ToBson();
            using (MemoryStream reply = new MemoryStream())
            {
                WriteHeader(reply, 16 + 20 + answerBytes.Length, requestId, OpReply);
                Write(reply, 0);
                Write(reply, BitConverter.GetBytes(0L));
                Write(reply, 0);
                Write(reply, 1);
                Write(reply, answerBytes);
                return reply.ToArray();
            }
        }

        /// <summary>
        /// OP_MSG: flag bits, then sections; kind 0 holds the command, kind 1 a named sequence of
        /// documents (an insert's documents) that joins the command as an array. With the
        /// moreToCome bit set the client awaits no answer.
        /// </summary>
        private byte[] AnswerMessage(byte[] body, int requestId, int connectionId)
        {
            int flagBits = BitConverter.ToInt32(body, 0);
            // When the checksumPresent bit is set, the trailing CRC-32C is only skipped and never
            // checked, whereas a MongoDB server verifies it; the replies built here never carry a
            // checksum.
            int end = (flagBits & 1) != 0 ? body.Length - 4 : body.Length;
            int position = 4;
            BsonDocument command = null;
            var sequences = new List<KeyValuePair<string, BsonArray>>();
            while (position < end)
            {
                byte kind = body[position++];
                if (kind == 0)
                {
                    command = ReadDocument(body, ref position);
                }
                else
                {
                    int sectionEnd = position + BitConverter.ToInt32(body, position);
                    position += 4;
                    string identifier = ReadCString(body, ref position);
                    BsonArray documents = new BsonArray();
                    while (position < sectionEnd)
                    {
                        documents.Add(ReadDocument(body, ref position));
                    }
                    sequences.Add(new KeyValuePair<string, BsonArray>(identifier, documents));
                }
            }
            foreach (var sequence in sequences)
            {
                command[sequence.Key] = sequence.Value;
            }
            BsonDocument answer = _commandHandler.Run(command.GetValue("$db", "admin").AsString, command, connectionId);
            if ((flagBits & 2) != 0)
            {
                return new byte[0];
            }

            byte[] answerBytes = answer.ToBson();
            using (MemoryStream reply = new MemoryStream())
            {
                WriteHeader(reply, 16 + 5 + answerBytes.Length, requestId, OpMsg);
                Write(reply, 0);
                reply.WriteByte(0);
                Write(reply, answerBytes);
                return reply.ToArray();
            }
        }

        private void WriteHeader(Stream stream, int messageLength, int responseTo, int opCode)
        {
            Write(stream, messageLength);
            Write(stream, Interlocked.Increment(ref _requestId));
            Write(stream, responseTo);
            Write(stream, opCode);
        }

        private static void Write(Stream stream, int value)
        {
            Write(stream, BitConverter.GetBytes(value));
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string ReadCString(byte[] bytes, ref int position)
        {
            int terminator = Array.IndexOf(bytes, (byte)0, position);
            string value = Encoding.UTF8.GetString(bytes, position, terminator - position);
            position = terminator + 1;
            return value;
        }

        private static BsonDocument ReadDocument(byte[] bytes, ref int position)
        {
            int length = BitConverter.ToInt32(bytes, position);
            BsonDocument document;
            using (MemoryStream documentStream = new MemoryStream(bytes, position, length))
            {
                document = BsonSerializer.Deserialize<BsonDocument>(documentStream);
            }
            position += length;
            return document;
        }

        /// <summary>
        /// Null when the stream ends first.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
