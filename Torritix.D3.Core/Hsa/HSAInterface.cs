using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Torritix.D3.Core.Helpers;

namespace Torritix.D3.Core.Hsa
{
    /// <summary>
    /// The service's end of the HSA channel: a named pipe (the name the service's start trigger and
    /// the bridge use) carrying XML HsaCommunicationMessages, each framed by a 4-byte length.
    /// One client at a time; replies go to the connected client.
    /// </summary>
    public static class HSAInterface
    {
        /// <summary>
        /// The pipe the service's start trigger and the bridge name; tests set another before
        /// StartInterface.
        /// </summary>
        public static string PipeName { get; set; } = "8801C71E-EBFC-49DF-B3F8-5A045E963D4F";

        private static readonly object _sync = new object();
        private static Thread _listener;
        private static NamedPipeServerStream _pipe;

        public static event HsaMessageEventHandler HsaMessage;

        public static void StartInterface()
        {
            lock (_sync)
            {
                if (_listener != null)
                {
                    return;
                }

                _listener = new Thread(Listen) { IsBackground = true, Name = "HSAInterface" };
                _listener.Start();
            }
        }

        public static void SendMessage(HsaCommunicationMessage message)
        {
            var pipe = _pipe;
            if (pipe == null || !pipe.IsConnected)
            {
                return;
            }

            var data = Encoding.UTF8.GetBytes(new ObjectSerializationProvider().Serialize(message));
            lock (_sync)
            {
                pipe.Write(BitConverter.GetBytes(data.Length), 0, 4);
                pipe.Write(data, 0, data.Length);
                pipe.Flush();
            }
        }

        private static void Listen()
        {
            while (true)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
                    {
                        pipe.WaitForConnection();
                        _pipe = pipe;
                        string message;
                        while ((message = Read(pipe)) != null)
                        {
                            try
                            {
                                HsaMessage?.Invoke(null, new HsaMessageEventArgs(new HsaMessageContract { Message = message }));
                            }
                            catch (Exception e)
                            {
                                EventLogHelper.WriteEvent("HSAInterface: error handling message: " + e);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    EventLogHelper.WriteEvent("HSAInterface: " + e.Message);
                    Thread.Sleep(1000);
                }
                finally
                {
                    _pipe = null;
                }
            }
        }

        /// <summary>
        /// Reads one message as it is framed on the pipe: its length as 4 bytes, then its UTF-8 XML;
        /// null when the pipe closed.
        /// </summary>
        public static string Read(Stream pipe)
        {
            var length = ReadExactly(pipe, 4);
            if (length == null)
            {
                return null;
            }

            var data = ReadExactly(pipe, BitConverter.ToInt32(length, 0));
            return data == null ? null : Encoding.UTF8.GetString(data);
        }

        private static byte[] ReadExactly(Stream pipe, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = pipe.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }

                read += n;
            }

            return buffer;
        }
    }
}
