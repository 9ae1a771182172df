// Stand-in for the desktop client: sends one XML HsaCommunicationMessage to the service's pipe and prints each reply.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace HsaClient
{
    public static class Program
    {
        /// <summary>
        /// The pipe the service listens on (HSAInterface.PipeName); each message is its UTF-8 XML
        /// preceded by its length as 4 bytes, as HSAInterface frames them.
        /// </summary>
        private const string PipeName = "8801C71E-EBFC-49DF-B3F8-5A045E963D4F";

        /// <summary>
        /// HsaClient.exe &lt;XML file or XML text&gt; [seconds to wait for replies, default 5].
        /// Prints every reply that arrives until none has come for that long; exit code 1 when
        /// there was none.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono HsaClient.exe <message.xml | XML text> [seconds to wait for replies]");
                return 2;
            }

            var message = File.Exists(args[0]) ? File.ReadAllText(args[0]) : args[0];
            var wait = TimeSpan.FromSeconds(args.Length > 1 ? double.Parse(args[1]) : 5);

            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
            {
                pipe.Connect(10000);
                var data = Encoding.UTF8.GetBytes(message);
                pipe.Write(BitConverter.GetBytes(data.Length), 0, 4);
                pipe.Write(data, 0, data.Length);
                pipe.Flush();

                var replies = new BlockingCollection<string>();
                var reader = new Thread(() =>
                {
                    try
                    {
                        string reply;
                        while ((reply = Read(pipe)) != null)
                        {
                            replies.Add(reply);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    replies.CompleteAdding();
                }) { IsBackground = true };
                reader.Start();

                var count = 0;
                try
                {
                    while (replies.TryTake(out var reply, wait))
                    {
                        count++;
                        Console.WriteLine(reply);
                    }
                }
                catch (InvalidOperationException)
                {
                    // the service closed the pipe
                }

                if (count == 0)
                {
                    Console.WriteLine($"(no reply within {wait.TotalSeconds} s)");
                }

                return count == 0 ? 1 : 0;
            }
        }

        private static string Read(Stream pipe)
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
