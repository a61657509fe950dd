/*
 * Runs as a Windows service that polls a configured folder and streams matching files over a
 * serial port. OnStart arms a 30-second start timer. Each tick of that timer rechecks the license,
 * reloads settings through ReadMinValue and, once the configured COM port exists, opens it and
 * calls SettingPort, which starts the poll timer. Each poll tick rereads the XML config and, when
 * Active is true, SerialPortWriter sends each file with a listed extension as a serialized
 * FileTransferBO in TL-sized chunks, then deletes it. The config DataSet, the port and both timers
 * are instance state shared by these handlers.
 */
namespace SerialPortFileTransfer
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Data;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.ServiceProcess;
    using System.Threading;
    using System.Timers;
    using System.Windows.Forms;
    using SerialPortSender.Utility;

    internal class SerialPortSenderService : ServiceBase
    {
        /// <summary>
        /// Holds the config file's write time, captured when polling starts; IsConfigUnchanged
        /// compares the file's current write time against it to detect edits.
        /// </summary>
        private static System.DateTime dtLastModified;
        /// <summary>
        /// Holds the interval last read by the poll handler; it is compared with the timer's
        /// current interval so the timer is only restarted when the value actually differs.
        /// </summary>
        private static double dTmrInterval = 0;
        /// <summary>
        /// Out Port
        /// </summary>
        private System.IO.Ports.SerialPort serialPort = new System.IO.Ports.SerialPort();

        /// <summary>
        /// Configuration file path
        /// </summary>
        private string strConfigPath = System.IO.Path.Combine(Application.StartupPath, "ConfigurationDetails.xml");

        /// <summary>
        /// Static timer
        /// </summary>
        private System.Timers.Timer tmrStaticTimer = new System.Timers.Timer();

        /// <summary>
        /// Start timer
        /// </summary>
        private System.Timers.Timer tmrStartTimer = new System.Timers.Timer();

        /// <summary>
        /// Configuration dataset
        /// </summary>
        private DataSet dsConfig;

        /// <summary>
        /// Define container for components
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Transfer limit
        /// </summary>
        private int iTransferLimit = 1024000;

        /// <summary>
        /// Sleep time
        /// </summary>
        private int iSleepTime = 1000;

        /// <summary>
        /// Com Port value
        /// </summary>
        private string strComPort = string.Empty;

        /// <summary>
        /// Default constructor
        /// </summary>
        public SerialPortSenderService()
        {
            // Sets ServiceName, the name the service control manager uses for this service.
            this.InitializeComponent();
        }

        /// <summary>
        /// Triggers on start
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                this.WriteLog("SCFT Sender Service has been started.");
                // A fresh timer replaces the field's initial instance. Port setup is deferred to
                // its first tick, 30000 ms (30 seconds) later, so OnStart itself returns without
                // touching the port.
                this.tmrStartTimer = new System.Timers.Timer();
                this.tmrStartTimer.Interval = 30000;
                this.tmrStartTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.tmrStartTimer_Elapsed);
                this.tmrStartTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.tmrStartTimer_Elapsed);
                this.tmrStartTimer.Start();
            }
            catch (Exception ex)
            {
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "OnStart", SerialPortSender.Utility.Log.LogMessageType.Error);
                this.tmrStartTimer.Stop();
                this.tmrStartTimer.Start();
            }
        }

        /// <summary>
        /// Rereads the whole config on each call, replaces the shared dsConfig, and copies
        /// LoggingActive into the shared Log flag. If the file, the rows or the column are missing,
        /// the flag keeps its previous value. Convert.ToBoolean accepts only "True" or "False" in
        /// any case, so any other text throws to the caller.
        /// </summary>
        private void SetLoggingStatus()
        {
            if (System.IO.File.Exists(strConfigPath))
            {
                DataSet dsRead = new DataSet();
                dsRead.ReadXml(strConfigPath);
                dsConfig = dsRead;

                if (dsConfig.Tables[0].Rows.Count > 0 && dsConfig.Tables[0].Columns.Contains("LoggingActive"))
                {
                    SerialPortSender.Utility.Log.LoggingActive = Convert.ToBoolean(dsConfig.Tables[0].Rows[0]["LoggingActive"].ToString());
                }
            }
        }

        /// <summary>
        /// Triggers on stop
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                // The port is closed before the timers stop. The finally block disposes the port
                // and logs the stop message in every case.
                this.serialPort.Close();
                this.tmrStartTimer.Stop();
                this.tmrStaticTimer.Stop();

            }

            catch (Exception ex)
            {
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "OnStop", SerialPortSender.Utility.Log.LogMessageType.Error);

                if (this.serialPort.IsOpen)
                {
                    this.serialPort.Close();
                }

                this.tmrStartTimer.Stop();
                this.tmrStaticTimer.Stop();
            }

            finally
            {
                this.serialPort.Dispose();
                this.WriteLog("SCFT Sender Service has been stopped.");
            }
        }

        /// <summary>
        /// Start timer elapsed event
        /// </summary>
        private void tmrStartTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // The license is rechecked on every start-timer tick, not only at launch. An
                // invalid license makes the service stop itself through a controller opened under
                // its own ServiceName.
                string licPath = Path.Combine(Application.StartupPath, "Serial Com File Transporter - Sender.lic");
                LicenseKeyManager.LicenseManager licenseInfo = new LicenseKeyManager.LicenseManager(licPath);
                string licenseMessage = string.Empty;

                if (!licenseInfo.IsValidLicense(ServiceHelper.GetVersionNumber(), out licenseMessage))
                {
                    this.WriteLog(licenseMessage);
                    System.ServiceProcess.ServiceController senderService = new System.ServiceProcess.ServiceController(ServiceName);
                    senderService.Stop();
                }

                else
                {
                    // Called for its side effects: it loads ComPort, TL and ST into fields, so the
                    // port check below uses the current configured name. The returned interval is
                    // discarded.
                    this.ReadMinValue();

                    // Port setup only happens when the configured port exists and is not yet open.
                    // After a successful open, the finally keeps the start timer running, and
                    // later ticks still recheck the license and reload settings but skip setup
                    // while the port stays open.
                    if (this.CheckPortExistOrNot() && !this.serialPort.IsOpen)
                    {
                        try
                        {
                            // The timer is stopped during setup so no further ticks arrive while
                            // the port opens; the finally restarts it after both success and
                            // failure.
                            this.tmrStartTimer.Stop();
                            // Each attempt builds a new SerialPort instance, replacing the
                            // previous one.
                            this.serialPort = new System.IO.Ports.SerialPort();
                            this.serialPort.Close();
                            this.serialPort.PortName = this.strComPort;
                            this.WriteLog("Opening COM port - " + this.serialPort.PortName);
                            // Fixed framing: 115200 baud, 8 data bits, no parity, one stop bit,
                            // with RTS/CTS handshaking. The other end of the line has to use the
                            // same settings.
                            this.serialPort.BaudRate = 115200;
                            this.WriteLog("BaudRate - " + this.serialPort.BaudRate.ToString());
                            this.serialPort.Parity = System.IO.Ports.Parity.None;
                            this.WriteLog("Parity - " + this.serialPort.Parity);
                            this.serialPort.DataBits = 8;
                            this.WriteLog("DataBits - " + this.serialPort.DataBits.ToString());
                            this.serialPort.StopBits = System.IO.Ports.StopBits.One;
                            this.WriteLog("StopBits - " + this.serialPort.StopBits.ToString());
                            this.serialPort.Handshake = System.IO.Ports.Handshake.RequestToSend;
                            this.WriteLog("Handshake - " + this.serialPort.Handshake.ToString());
                            this.serialPort.DiscardNull = false;
                            this.serialPort.DtrEnable = true;
                            this.serialPort.RtsEnable = true;
                            // The 55,200,000-byte write buffer is far larger than the default
                            // 1,024,000-byte chunk. The 300000 ms (5 minute) write timeout bounds
                            // how long a Write may block under handshaking before it raises the
                            // TimeoutException that SerialPortWriter catches.
                            this.serialPort.WriteBufferSize = 55200000;
                            this.serialPort.WriteTimeout = 300000;
                            this.WriteLog("Opening Serial port......");
                            this.serialPort.Open();
                            this.WriteLog("Port opened successfully");
                            // Polling starts only after the port has opened successfully.
                            this.SettingPort();
                        }

                        catch (System.SystemException)
                        {
                            // Reached on SystemException-derived open failures, such as access
                            // denied, an invalid name or an I/O error. Restarting the timer
                            // schedules another attempt 30 seconds later.
                            this.WriteLog("Unsuccessful attempt to open Serial Com port.");
                            SerialPortSender.Utility.Log.SaveLog("Unsuccessful attempt to open Serial Com port.", "SettingPort", SerialPortSender.Utility.Log.LogMessageType.Error);
                            this.WriteLog("Trying again.......");
                            this.tmrStartTimer.Stop();
                            this.tmrStartTimer.Start();
                        }

                        finally
                        {
                            this.tmrStartTimer.Start();
                        }
                    }

                    else
                    {
                        if (!this.serialPort.IsOpen)
                        {
                            // Reached when the configured name is not among the system's port
                            // names; the Stop/Start pair resets the countdown to a full 30
                            // seconds.
                            this.WriteLog("Cannot transfer files as no Com port exists");
                            SerialPortSender.Utility.Log.SaveLog("cannot transfer files as no Com port exists", "CheckPortExistOrNot", SerialPortSender.Utility.Log.LogMessageType.Error);
                            this.WriteLog(" Trying again.......");
                            this.tmrStartTimer.Stop();
                            this.tmrStartTimer.Start();
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                // Any other failure, including a license check or config parse error, is logged
                // and the 30-second countdown restarts.
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "tmrStartTimer_Elapsed", SerialPortSender.Utility.Log.LogMessageType.Error);
                this.tmrStartTimer.Stop();
                this.tmrStartTimer.Start();
            }
        }

        /// <summary>
        /// Setting Com port
        /// </summary>
        private void SettingPort()
        {
            try
            {
                FileInfo fileConfig = new FileInfo(strConfigPath);
                // Records the config's write time as the baseline for IsConfigUnchanged before the
                // poll timer runs.
                dtLastModified = fileConfig.LastWriteTime;
                this.tmrStaticTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.tmrStaticTimer_Elapsed);
                this.tmrStaticTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.tmrStaticTimer_Elapsed);
                this.tmrStaticTimer.Enabled = true;
                // The configured Interval is in milliseconds; for example, 60000 polls once a
                // minute. A value of 0, which ReadMinValue returns when Interval is missing, makes
                // the setter throw, and the catch below logs it.
                this.tmrStaticTimer.Interval = this.ReadMinValue();
                this.tmrStaticTimer.Start();
            }

            catch (Exception ex)
            {
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "SettingPort", SerialPortSender.Utility.Log.LogMessageType.Error);
            }
        }

        /// <summary>
        /// Check whether com port exist or not
        /// </summary>
        private bool CheckPortExistOrNot()
        {
            // Names are compared case-insensitively, so "com3" in the config matches a system port
            // "COM3". An empty ComPort matches nothing.
            string[] ports = System.IO.Ports.SerialPort.GetPortNames();

            foreach (string p in ports)
            {
                if (p.ToLower() == this.strComPort.ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reading minimum time interval from config file
        /// </summary>
        private double ReadMinValue()
        {
            // Stays 0 when the file, the rows or the Interval column are missing, or when parsing
            // fails before Interval is read; the poll handler ignores 0.
            double dTmrInterval = 0;

            try
            {
                if (System.IO.File.Exists(this.strConfigPath))
                {
                    DataSet dsRead = new DataSet();
                    dsRead.ReadXml(this.strConfigPath);
                    this.dsConfig = dsRead;

                    // More than two columns are required before anything is read. ComPort is then
                    // read unconditionally, so a table without that column throws, which is
                    // logged, and the fields keep their earlier values.
                    if (this.dsConfig.Tables[0].Rows.Count > 0 && this.dsConfig.Tables[0].Columns.Count > 2)
                    {
                        this.strComPort = this.dsConfig.Tables[0].Rows[0]["ComPort"].ToString();

                        if (this.dsConfig.Tables[0].Columns.Contains("Interval"))
                        {
                            dTmrInterval = Convert.ToDouble(this.dsConfig.Tables[0].Rows[0]["Interval"].ToString());
                        }

                        // TL is the chunk size in bytes (default 1,024,000), and ST is the pause
                        // in milliseconds after each write (default 1000).
                        if (this.dsConfig.Tables[0].Columns.Contains("TL"))
                        {
                            this.iTransferLimit = Convert.ToInt32(this.dsConfig.Tables[0].Rows[0]["TL"].ToString());
                        }

                        if (this.dsConfig.Tables[0].Columns.Contains("ST"))
                        {
                            this.iSleepTime = Convert.ToInt32(this.dsConfig.Tables[0].Rows[0]["ST"].ToString());
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "ReadMinValue", SerialPortSender.Utility.Log.LogMessageType.Error);
            }

            return dTmrInterval;
        }

        /// <summary>
        /// Read binary file
        /// </summary>
        private byte[] ReadBinaryFile(string StrFileName)
        {
            BinaryReader br;
            long lgSize;
            FileStream iFileStream;

            // Reads the entire file into memory with one ReadBytes call; the using block closes
            // the file afterwards.
            using (iFileStream = File.OpenRead(StrFileName))
            {
                br = new BinaryReader(iFileStream);
                lgSize = iFileStream.Length;

                return br.ReadBytes((int)lgSize);
            }
        }

        /// <summary>
        /// Convert object to byte array
        /// </summary>
        private byte[] ObjectToByteArray(Object objData)
        {
            // BinaryFormatter calls FileTransferBO.GetObjectData, and the resulting stream records
            // the type's assembly and full name along with the FileName and FileContent values.
            // Null input returns null. A failure is logged, the poll timer is restarted, and null
            // is returned.
            MemoryStream ms = new MemoryStream();
            BinaryFormatter formatter = new BinaryFormatter();

            try
            {
                if (objData == null)
                {
                    return null;
                }

                formatter.Serialize(ms, objData);
                return ms.ToArray();
            }

            catch (Exception ex)
            {
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "ObjectToByteArray", SerialPortSender.Utility.Log.LogMessageType.Error);
                this.tmrStaticTimer.Stop();
                this.tmrStaticTimer.Start();
                return null;
            }

            finally
            {
                // The finally block runs on every path, including the early null return, so the
                // memory stream is always closed.
                formatter = null;
                ms.Close();
                ms.Dispose();
            }
        }

        /// <summary>
        /// All configuration values are get from config file
        /// </summary>
        private void tmrStaticTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Each tick rereads the config, so edits to Active, Extension or FilePath take
                // effect on the next poll. Sending happens only when the first row has Active set
                // to true and the table has an Extension column.
                if (System.IO.File.Exists(strConfigPath))
                {
                    DataSet dsRead = new DataSet();
                    dsRead.ReadXml(strConfigPath);
                    dsConfig = dsRead;

                    if (dsConfig.Tables[0].Rows.Count > 0 &&
                            dsConfig.Tables[0].Columns.Contains("Active") &&
                                Convert.ToBoolean(dsConfig.Tables[0].Rows[0]["Active"].ToString()) &&
                                    dsConfig.Tables[0].Columns.Contains("Extension"))
                    {
                        string strExtension = dsConfig.Tables[0].Rows[0]["Extension"].ToString();
                        // Entries are comma-separated and written without a dot; for example,
                        // "txt,pdf" gives {"txt","pdf"}. Spaces are not trimmed, so "txt, pdf"
                        // makes the second entry " pdf". Empty entries are skipped in
                        // SerialPortWriter.
                        string[] extension = strExtension.Split(',');

                        if (dsConfig.Tables[0].Columns.Contains("FilePath"))
                        {
                            SerialPortWriter(dsConfig.Tables[0].Rows[0]["FilePath"].ToString(), extension);

                            // After a pass, a changed config write time triggers a reload. The
                            // timer is restarted only for a positive interval that differs from
                            // the current one; for example, changing Interval from 60000 to 30000
                            // restarts it at 30000. ComPort is refreshed into the field here.
                            if (!IsConfigUnchanged())
                            {
                                dTmrInterval = ReadMinValue();

                                if (dTmrInterval > 0 && this.tmrStaticTimer.Interval != dTmrInterval)
                                {
                                    strComPort = dsConfig.Tables[0].Rows[0]["ComPort"].ToString();
                                    this.tmrStaticTimer.Stop();
                                    this.tmrStaticTimer.Interval = dTmrInterval;
                                    this.tmrStaticTimer.Start();
                                }
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "StaticTimer_Elapsed", SerialPortSender.Utility.Log.LogMessageType.Error);
            }
        }

        /// <summary>
        /// Check for config file change; true while it is unchanged
        /// </summary>
        private bool IsConfigUnchanged()
        {
            FileInfo fileConfig = new FileInfo(strConfigPath);

            // Any difference from the baseline, including an older timestamp, counts as a change.
            // On a change, the config fields are also reloaded through ReadMinValue.
            if (dtLastModified != fileConfig.LastWriteTime)
            {
                dTmrInterval = ReadMinValue();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writing data to serial port
        /// </summary>
        private void SerialPortWriter(string strFolderDirectory, string[] strExtenstion)
        {
            try
            {
                // The poll timer is stopped for the whole pass so a long transfer is not
                // overlapped by another tick. The success path and both catch blocks restart it.
                this.tmrStaticTimer.Stop();
                DirectoryInfo folderInfo = new DirectoryInfo(strFolderDirectory);
                ArrayList filefoundFiles = new ArrayList();

                for (int ifileindex = 0; ifileindex < strExtenstion.Count(); ifileindex++)
                {
                    if (!string.IsNullOrEmpty(strExtenstion[ifileindex]))
                    {
                        // For "txt" the pattern is "*txt", which also matches names such as
                        // "a.mytxt" or "atxt". The exact, case-insensitive extension comparison
                        // below keeps only files ending in ".txt".
                        foreach (FileInfo fileFolderFileInfo in folderInfo.GetFiles("*" + strExtenstion[ifileindex]))
                        {
                            if (fileFolderFileInfo.Extension.ToLower() == "." + strExtenstion[ifileindex].ToLower())
                            {
                                filefoundFiles.Add(fileFolderFileInfo.Name);
                            }
                        }
                    }
                }

                // Each file is read, wrapped with its bare name, serialized, and written to the
                // port in chunks.
                for (int i = 0; i < filefoundFiles.Count; i++)
                {
                    FileTransferBO fileTransfer = new FileTransferBO();
                    fileTransfer.FileName = filefoundFiles[i].ToString();

                    byte[] Data = ReadBinaryFile(System.IO.Path.Combine(strFolderDirectory, filefoundFiles[i].ToString()));

                    this.WriteLog("Sending file - " + fileTransfer.FileName);
                    fileTransfer.FileContent = Data;

                    byte[] abyFileData = ObjectToByteArray(fileTransfer);

                    // With TL 1,024,000, a 2,500,000-byte payload goes out as writes of 1,024,000,
                    // 1,024,000 and 452,000 bytes, each followed by an ST sleep.
                    for (int j = 0; j < abyFileData.Length; j += iTransferLimit)
                    {
                        if (j + iTransferLimit <= abyFileData.Length)
                        {
                            this.serialPort.Write(abyFileData, j, iTransferLimit);
                            Thread.Sleep(iSleepTime);
                        }

                        else
                        {
                            this.serialPort.Write(abyFileData, j, abyFileData.Length - j);
                            Thread.Sleep(iSleepTime);
                        }
                    }

                    // After the last chunk of each file, two zero bytes are written.
                    WriteEmptySerialPort();
                    this.WriteLog("File successfully sent");
                    Thread.Sleep(iSleepTime);


                    try
                    {
                        // The source file is deleted only after all of its bytes have been
                        // written. If the delete fails, the failure is logged, the loop moves on,
                        // and the file stays in the folder, where the next poll will match it
                        // again.
                        if (System.IO.File.Exists(Path.Combine(strFolderDirectory, filefoundFiles[i].ToString())))
                        {
                            File.Delete(Path.Combine(strFolderDirectory, filefoundFiles[i].ToString()));
                        }
                    }
                    catch (Exception ex)
                    {
                        SerialPortSender.Utility.Log.SaveLog(ex.Message, "SerialPortWriter - File Delete", SerialPortSender.Utility.Log.LogMessageType.Error);
                    }
                }

                this.tmrStaticTimer.Start();
            }

            catch (System.TimeoutException)
            {
                // A write that times out, for example when the other end never signals ready under
                // RTS/CTS, ends the whole pass. The current file is not deleted, so the next poll
                // sends it again.
                SerialPortSender.Utility.Log.SaveLog("SCFT Receiver is not connected", "SerialPortWriter", SerialPortSender.Utility.Log.LogMessageType.Error);
                this.tmrStaticTimer.Stop();
                this.tmrStaticTimer.Start();
            }

            catch (Exception ex)
            {
                // Other errors, such as a missing folder or an unreadable file, likewise end the
                // pass and restart the poll timer.
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "SerialPortWriter", SerialPortSender.Utility.Log.LogMessageType.Error);
                this.tmrStaticTimer.Stop();
                this.tmrStaticTimer.Start();
            }
        }

        /// <summary>
        /// Write message to log file
        /// </summary>
        /// <param name="strMessage">string</param>
        private void WriteLog(string strMessage)
        {
            try
            {
                // Rereads the config on every call, so turning LoggingActive on or off in the file
                // applies to the next message without a restart.
                SetLoggingStatus();

                if (!SerialPortSender.Utility.Log.LoggingActive)
                {
                    return;
                }

                ServiceHelper.SetApplicationCulture();

                using (StreamWriter w = File.AppendText(Path.Combine(Application.StartupPath, "LogFile.txt")))
                {
                    // Each line is appended to LogFile.txt in the startup folder, prefixed with a
                    // day/abbreviated-month/year, 12-hour timestamp.
                    w.WriteLine(DateTime.Now.ToString("dd/MMM/yyyy h:mm:ss tt") + "   -   " + strMessage);
                }
            }

            catch (Exception ex)
            {
                SerialPortSender.Utility.Log.SaveLog(ex.Message, "WriteLog", SerialPortSender.Utility.Log.LogMessageType.Error);
            }
        }

        /// <summary>
        /// Writing empty value in serial port
        /// </summary>
        private void WriteEmptySerialPort()
        {
            // A new Byte[2] is zero-filled, so this writes the two 0x00 bytes that follow each
            // file's data.
            Byte[] abReset = new Byte[2];
            this.serialPort.Write(abReset, 0, abReset.Length);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "elnovel Serial Com File Transporter - Sender";
        }

        #endregion
    }
}
