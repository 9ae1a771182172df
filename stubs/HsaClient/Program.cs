// Stand-in for the desktop client: sends one XML HsaCommunicationMessage to the service's pipe and prints each reply.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Torritix.D3.Core.Hsa;

namespace HsaClient
{
    public static class Program
    {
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

            using (var pipe = new NamedPipeClientStream(".", HSAInterface.PipeName, PipeDirection.InOut))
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
                        while ((reply = HSAInterface.Read(pipe)) != null)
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
    }
}
