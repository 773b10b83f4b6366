using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using OfficeStandIn;
using Xunit;

// The program's state is static and its connection is the console: one run at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Office.interop.console.Tests
{
    /// <summary>
    /// The program started in-process through its entry point, with this test as the app at the
    /// other end of the connection: requests are written to its standard input as JSON lines and
    /// replies read from its standard output. Installed Office applications are listed as the
    /// Windows registry would list them.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly Input input = new Input();
        private readonly Output output = new Output();
        private readonly Thread main;

        public ProgramRun(params string[] installedApplications)
        {
            Program.messagingData.Clear();
            List<string> officeApplications = (List<string>)typeof(Program)
                .GetField("officeApplications", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            officeApplications.Clear();
            officeApplications.AddRange(installedApplications);
            Console.SetIn(input);
            Console.SetOut(output);
            main = new Thread(() => typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            main.Start();
        }

        /// <summary>
        /// Sends one request and returns once the program has handled it.
        /// </summary>
        public void Send(params string[] keysAndValues)
        {
            Dictionary<string, string> request = new Dictionary<string, string>();
            for (int i = 0; i < keysAndValues.Length; i += 2) request[keysAndValues[i]] = keysAndValues[i + 1];
            input.Send(JsonSerializer.Serialize(request));
        }

        public string NextLine()
        {
            Assert.True(output.Lines.TryTake(out string line, Timeout), "The program printed nothing more.");
            return line;
        }

        public Dictionary<string, string> Reply()
        {
            string line;
            while (!(line = NextLine()).StartsWith("{")) { }
            return JsonSerializer.Deserialize<Dictionary<string, string>>(line);
        }

        public bool HasNoReply()
        {
            while (output.Lines.TryTake(out string line))
            {
                if (line.StartsWith("{")) return false;
            }
            return true;
        }

        public bool HasEnded()
        {
            return main.Join(Timeout);
        }

        /// <summary>
        /// The document that a person sees in the Office window of a command.
        /// </summary>
        public static OfficeFile Document(string commandId, int index = 0)
        {
            return ((OfficeApplication)Program.GetData(commandId).officeApp).Files[index];
        }

        public static string NewDocument()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".office");
            File.WriteAllText(path, "content of " + path);
            return path;
        }

        /// <summary>
        /// The app closes the connection, and the program ends.
        /// </summary>
        public void Dispose()
        {
            input.End();
            Assert.True(HasEnded(), "The program did not end when the connection closed.");
        }

        private sealed class Input : TextReader
        {
            private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
            private int sent, reads;
            private Thread reader;

            public override string ReadLine()
            {
                lock (this)
                {
                    reader = Thread.CurrentThread;
                    reads++;
                    Monitor.PulseAll(this);
                }
                try
                {
                    return lines.Take();
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }

            // A request is handled once the program asks for the next one.
            public void Send(string line)
            {
                lock (this)
                {
                    lines.Add(line);
                    sent++;
                    while (reads <= sent) Assert.True(Monitor.Wait(this, Timeout), "The program read no more requests.");
                }
            }

            public void End()
            {
                lines.CompleteAdding();
                reader?.Join(Timeout);
            }
        }

        private sealed class Output : TextWriter
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
            private readonly StringBuilder line = new StringBuilder();

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                if (value != '\n')
                {
                    line.Append(value);
                    return;
                }
                Lines.Add(line.ToString().TrimEnd('\r'));
                line.Clear();
            }
        }
    }
}
