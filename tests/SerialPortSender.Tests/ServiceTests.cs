/*
 * Test parallelism is off because every test shares the settings file, the logs beside the program
 * and the one pty pair. Each test writes a settings XML, opens the receiver end, hands an opened
 * sender port to the service's serialPort field, then fires non-public handlers by reflection and
 * compares the received bytes with expected frames. xUnit builds a new instance per test, so the
 * constructor clears the logs before each test and Dispose stops the service and deletes the temp
 * folder, the settings and the activity log afterwards.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SerialPortSender.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using SerialPortFileTransfer;
    using Xunit;

    /// <summary>
    /// The service's jobs, begun behind the licence check, which the stand-in always refuses.
    /// The serial cable is the pty pair that tests/run makes (SENDER_PORT, RECEIVER_PORT).
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Rewritten by WriteSettings in each test and deleted in Dispose.
        /// </summary>
        private readonly string configPath = Path.Combine(Application.StartupPath, "ConfigurationDetails.xml");

        private readonly string activityLogPath = Path.Combine(Application.StartupPath, "LogFile.txt");

        private readonly string errorLogPath = Path.Combine(Application.StartupPath, "Logs", "ErrorLog.txt");

        /// <summary>
        /// A fresh temp folder per test, written into the settings as FilePath, the folder whose
        /// files are sent.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        private readonly SerialPortSenderService service = new SerialPortSenderService();

        public ServiceTests()
        {
            Directory.CreateDirectory(this.folder);
            File.Delete(this.activityLogPath);
            File.Delete(this.errorLogPath);
        }

        public void Dispose()
        {
            // Stops any timers a test started, so they do not fire into the next test's files or
            // cable.
            Call(this.service, "OnStop");
            Directory.Delete(this.folder, true);
            File.Delete(this.configPath);
            File.Delete(this.activityLogPath);
        }

        [Fact]
        public void StartAndStopWriteTheActivityLogOnlyWhileLoggingIsActive()
        {
            // Active, a 60000 ms interval, transfer limit 1000 and sleep time 0.
            this.WriteSettings(true, 60000, 1000, 0);
            Call(this.service, "OnStart", new object[] { new string[0] });
            System.Timers.Timer startTimer = Field<System.Timers.Timer>(this.service, "tmrStartTimer");
            Assert.True(startTimer.Enabled);
            // The start delay is expected to be 30000 ms, not the 60000 ms interval from the
            // settings.
            Assert.Equal(30000, startTimer.Interval);
            Call(this.service, "OnStop");
            Assert.False(startTimer.Enabled);
            string log = File.ReadAllText(this.activityLogPath);
            Assert.Contains("SCFT Sender Service has been started.", log);
            Assert.Contains("SCFT Sender Service has been stopped.", log);

            File.Delete(this.activityLogPath);
            // LoggingActive is false here, so a fresh service must start and stop without creating
            // the activity log.
            this.WriteSettings(true, 60000, 1000, 0, false);
            SerialPortSenderService quiet = new SerialPortSenderService();
            Call(quiet, "OnStart", new object[] { new string[0] });
            Call(quiet, "OnStop");
            Assert.False(File.Exists(this.activityLogPath));
        }

        [Fact]
        public void StartTimerTickWithRefusedLicenceLogsTheRefusal()
        {
            this.WriteSettings(true, 60000, 1000, 0);
            // The elapsed handler is called directly with null sender and arguments; the refusal
            // is expected in the activity log, not the error log.
            Call(this.service, "tmrStartTimer_Elapsed", null, null);
            Assert.Contains("Licence file not found", File.ReadAllText(this.activityLogPath));
        }

        [Fact]
        public void SendTimerSendsListedFilesInPiecesThenDeletesThem()
        {
            // 700 bytes cycling through 0 to 250; the receiver sees only the joined bytes, so how
            // the sender splits them is not visible here.
            byte[] text = Enumerable.Range(0, 700).Select(i => (byte)(i % 251)).ToArray();
            // The zero bytes must arrive intact, since the test port does not discard nulls.
            byte[] binary = new byte[] { 0, 1, 2, 0, 0, 255 };
            File.WriteAllBytes(Path.Combine(this.folder, "a.txt"), text);
            File.WriteAllBytes(Path.Combine(this.folder, "b.bin"), binary);
            // The .doc extension is not in the "txt,bin" list, so this file must stay.
            File.WriteAllText(Path.Combine(this.folder, "c.doc"), "stays");
            this.WriteSettings(true, 200, 100, 5);
            // Both frames arrive back to back in this order: a.txt, then b.bin.
            byte[] expected = Frame("a.txt", text).Concat(Frame("b.bin", binary)).ToArray();

            using (SerialPort receiver = OpenReceiver())
            {
                // A five-minute write timeout keeps slow pty writes from failing.
                this.HandPortToService(300000);
                // SettingPort applies the settings to the send timer, as the interval test shows;
                // from there the timer sends on its own.
                Call(this.service, "SettingPort");
                Assert.Equal(expected, Receive(receiver, expected.Length));
                // Deletion follows sending, so the test waits up to 10 s for b.bin to vanish;
                // SpinUntil returns false rather than throwing, and the next assertion then fails.
                SpinWait.SpinUntil(() => !File.Exists(Path.Combine(this.folder, "b.bin")), 10000);
                Assert.Equal(new[] { "c.doc" }, Directory.GetFiles(this.folder).Select(Path.GetFileName));
                Call(this.service, "OnStop");
                // After OnStop, 300 ms of silence on the cable shows that nothing is sent again.
                Thread.Sleep(300);
                Assert.Equal(0, receiver.BytesToRead);
            }
        }

        [Fact]
        public void SendTimerSendsWhenTheIntervalIsZero()
        {
            File.WriteAllText(Path.Combine(this.folder, "a.txt"), "sent");
            // With a zero interval the file is still expected to arrive.
            this.WriteSettings(true, 0, 100, 5);
            byte[] expected = Frame("a.txt", Encoding.ASCII.GetBytes("sent"));

            using (SerialPort receiver = OpenReceiver())
            {
                this.HandPortToService(300000);
                Call(this.service, "SettingPort");
                Assert.Equal(expected, Receive(receiver, expected.Length));
            }
        }

        [Fact]
        public void SendTimerSendsNothingWhileInactive()
        {
            File.WriteAllText(Path.Combine(this.folder, "a.txt"), "waits");
            // Active is false, so one direct tick must leave the file in place and put nothing on
            // the cable.
            this.WriteSettings(false, 200, 100, 5);

            using (SerialPort receiver = OpenReceiver())
            {
                this.HandPortToService(300000);
                Call(this.service, "tmrStaticTimer_Elapsed", null, null);
                Thread.Sleep(300);
                Assert.Equal(0, receiver.BytesToRead);
            }

            Assert.True(File.Exists(Path.Combine(this.folder, "a.txt")));
        }

        [Fact]
        public void SendTimerLogsReceiverNotConnectedWhenWriteTimesOut()
        {
            // Two million zero bytes, far more than should get through the unread pty within the
            // 500 ms write timeout.
            File.WriteAllBytes(Path.Combine(this.folder, "a.txt"), new byte[2000000]);
            this.WriteSettings(true, 200, 100000, 0);

            using (SerialPort receiver = OpenReceiver())
            {
                this.HandPortToService(500);
                Call(this.service, "tmrStaticTimer_Elapsed", null, null);
                Call(this.service, "OnStop");
                // Discards whatever got through, so the next test starts on a quiet line.
                Drain(receiver);
            }

            Assert.Contains("SCFT Receiver is not connected", File.ReadAllText(this.errorLogPath));
            // A failed send must not delete the file.
            Assert.True(File.Exists(Path.Combine(this.folder, "a.txt")));
        }

        [Fact]
        public void SendTimerTakesTheNewIntervalWhenTheSettingsChange()
        {
            this.WriteSettings(true, 60000, 1000, 0);
            Call(this.service, "SettingPort");
            System.Timers.Timer sendTimer = Field<System.Timers.Timer>(this.service, "tmrStaticTimer");
            Assert.Equal(60000, sendTimer.Interval);

            this.WriteSettings(true, 45000, 1000, 0);
            // Moving the file's time stamp a minute ahead keeps the rewrite from sharing a time
            // stamp with the first write.
            File.SetLastWriteTime(this.configPath, DateTime.Now.AddMinutes(1));
            Call(this.service, "tmrStaticTimer_Elapsed", null, null);
            Assert.Equal(45000, sendTimer.Interval);
        }

        /// <summary>
        /// Expected wire bytes for one file: the BinaryFormatter serialization of a FileTransferBO
        /// followed by two zero bytes.
        /// </summary>
        private static byte[] Frame(string name, byte[] content)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, new FileTransferBO { FileName = name, FileContent = content });
                return stream.ToArray().Concat(new byte[2]).ToArray();
            }
        }

        /// <summary>
        /// Reads up to count bytes within ten seconds; Mono's read time-out can't be relied on while the timers run.
        /// </summary>
        private static byte[] Receive(SerialPort receiver, int count)
        {
            MemoryStream received = new MemoryStream();
            Stopwatch watch = Stopwatch.StartNew();
            while (received.Length < count && watch.ElapsedMilliseconds < 10000)
            {
                // Reads no more than is still missing; with count 50, 30 bytes received and 40
                // waiting, the buffer holds 20.
                byte[] buffer = new byte[Math.Min(receiver.BytesToRead, count - (int)received.Length)];
                if (buffer.Length > 0)
                {
                    // Read can return fewer bytes than asked, so only the returned count is kept.
                    received.Write(buffer, 0, receiver.Read(buffer, 0, buffer.Length));
                }

                Thread.Sleep(10);
            }

            // After 10 s a shorter array comes back, and the caller's equality assertion fails.
            return received.ToArray();
        }

        private static SerialPort OpenReceiver()
        {
            SerialPort receiver = new SerialPort(Environment.GetEnvironmentVariable("RECEIVER_PORT"), 115200);
            receiver.Open();
            Drain(receiver);
            return receiver;
        }

        /// <summary>
        /// Discards what an earlier test left in the cable, until it is quiet.
        /// </summary>
        private static void Drain(SerialPort receiver)
        {
            // Repeats until a 300 ms wait brings no new bytes.
            do
            {
                receiver.DiscardInBuffer();
                Thread.Sleep(300);
            }
            while (receiver.BytesToRead > 0);
        }

        private static void Call(object target, string name, params object[] args)
        {
            // Finds private or protected instance methods; Call(s, "OnStart", new object[] { new
            // string[0] }) passes the object array as the argument list, so OnStart gets one empty
            // string array.
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        private static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>
        /// Opens the sender's end as tmrStartTimer_Elapsed does (but DiscardNull, which Mono lacks) and hands it to the service.
        /// </summary>
        private void HandPortToService(int writeTimeout)
        {
            SerialPort port = new SerialPort();
            port.PortName = Environment.GetEnvironmentVariable("SENDER_PORT");
            port.BaudRate = 115200;
            port.Parity = Parity.None;
            port.DataBits = 8;
            port.StopBits = StopBits.One;
            // RTS handshaking with DTR and RTS raised on the sender end.
            port.Handshake = Handshake.RequestToSend;
            port.DtrEnable = true;
            port.RtsEnable = true;
            port.WriteBufferSize = 55200000;
            port.WriteTimeout = writeTimeout;
            port.Open();
            // Replaces the service's port, so its handlers write into this pty.
            this.service.GetType().GetField("serialPort", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this.service, port);
        }

        private void WriteSettings(bool active, int interval, int transferLimit, int sleepTime, bool loggingActive = true)
        {
            // Builds one Table row; the booleans print as "True" or "False", and the Extension
            // list "txt,bin" selects which files are sent.
            File.WriteAllText(
                this.configPath,
                "<NewDataSet><Table><ComPort>" + Environment.GetEnvironmentVariable("SENDER_PORT") + "</ComPort><Interval>" + interval +
                "</Interval><TL>" + transferLimit + "</TL><ST>" + sleepTime + "</ST><Active>" + active +
                "</Active><Extension>txt,bin</Extension><FilePath>" + this.folder + "</FilePath><LoggingActive>" + loggingActive +
                "</LoggingActive></Table></NewDataSet>");
        }
    }
}
