// Stand-in for the J2534-Sharp library together with a PassThru cable on a CAN bus. A driver
// path names a text file that stands for the bus: one frame a line, upper-case hex bytes with
// single spaces, the 4-byte ID first. Frames sent are appended in the same form to
// "<driver path>.sent".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SAE.J2534.DataClasses;
using SAE.J2534.Definitions;

namespace SAE.J2534
{
    public class APIInfo
    {
        public string Filename { get; set; }
    }

    public static class APIFactory
    {
        /// <summary>
        /// The installed drivers are the paths in J2534_DRIVERS, separated by the system's path
        /// separator. The real library reads them from the registry.
        /// </summary>
        public static IEnumerable<APIInfo> GetAPIinfo()
        {
            string drivers = Environment.GetEnvironmentVariable("J2534_DRIVERS") ?? "";
            return drivers.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)
                .Select(path => new APIInfo { Filename = path }).ToList();
        }

        public static API GetAPI(string filename)
        {
            if (!File.Exists(filename))
                throw new FileNotFoundException("J2534 driver not found: " + filename, filename);
            return new API(filename);
        }
    }

    public class API : IDisposable
    {
        private readonly string _filename;

        internal API(string filename)
        {
            _filename = filename;
        }

        public Device GetDevice(string name)
        {
            return new Device(_filename);
        }

        public void Dispose()
        {
        }
    }

    public class Device : IDisposable
    {
        private readonly string _filename;

        internal Device(string filename)
        {
            _filename = filename;
        }

        public Channel GetChannel(Protocol protocol, Baud baud, ConnectFlag flags)
        {
            return new Channel(_filename);
        }

        public void Dispose()
        {
        }
    }

    public class Channel : IDisposable
    {
        private readonly string _filename;
        private readonly StreamReader _bus;
        private readonly List<byte[]> _passPatterns = new List<byte[]>();

        internal Channel(string filename)
        {
            _filename = filename;
            _bus = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        }

        public void StartMsgFilter(MessageFilter filter)
        {
            _passPatterns.Add(filter.Pattern);
        }

        /// <summary>
        /// Reads on through the bus file and returns up to numMsgs frames that begin with a PASS
        /// pattern. At the end of the file it waits up to timeoutMs for lines appended to it.
        /// </summary>
        public GetMessageResults GetMessages(int numMsgs, int timeoutMs)
        {
            var messages = new List<Message>();
            Stopwatch stopwatch = Stopwatch.StartNew();
            string line;
            while (true)
            {
                while (messages.Count < numMsgs && (line = _bus.ReadLine()) != null)
                {
                    byte[] data = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(hex => Convert.ToByte(hex, 16)).ToArray();
                    if (_passPatterns.Any(pattern => data.Take(pattern.Length).SequenceEqual(pattern)))
                        messages.Add(new Message(data));
                }
                if (messages.Count > 0 || stopwatch.ElapsedMilliseconds >= timeoutMs)
                    return new GetMessageResults(messages.ToArray());
                Thread.Sleep(10);
            }
        }

        public void SendMessage(IEnumerable<byte> data)
        {
            File.AppendAllText(_filename + ".sent", string.Join(" ", data.Select(b => b.ToString("X2"))) + Environment.NewLine);
        }

        public void Dispose()
        {
            _bus.Dispose();
        }
    }
}

namespace SAE.J2534.DataClasses
{
    public class MessageFilter
    {
        // PASS is the only filter type the program starts.
        public MessageFilter(UserFilterType filterType, byte[] pattern)
        {
            Pattern = pattern;
        }

        public byte[] Pattern { get; }
    }

    public class Message
    {
        public Message(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    public class GetMessageResults
    {
        public GetMessageResults(Message[] messages)
        {
            Messages = messages;
        }

        public Message[] Messages { get; }
    }
}

namespace SAE.J2534.Definitions
{
    public enum Protocol
    {
        CAN
    }

    public enum Baud
    {
        CAN
    }

    public enum ConnectFlag
    {
        NONE
    }

    public enum UserFilterType
    {
        PASS
    }
}
