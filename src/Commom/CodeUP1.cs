/*
 * Drives a serial port in a request/reply style and saves its settings to the application's
 * configuration file. openPort applies baud rate, parity, stop bits, data bits and a line mode
 * from a Model_Clase and subscribes the receive handler, which appends incoming bytes to a shared
 * 5000-byte buffer under a lock. Each send first discards pending input and resets the byte count.
 * The send-and-wait methods then spin on that count until enough bytes arrive or the timeout in
 * milliseconds passes, and then compare or copy the reply. The port needs a name from
 * NewSerialPort and must be opened with openPort before any send, since writing to a closed
 * SerialPort throws.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using System.Threading;
namespace CodeUP.Commom
{
    /// <summary>
    /// Holds one SerialPort and one receive buffer shared by the send methods and the DataReceived
    /// handler. Each send resets the shared count, so only one request/reply exchange can be in
    /// progress per instance at a time.
    /// </summary>
    public class PortCommuincation
    {
        #region 变量
        SerialPort sp = new SerialPort();
        System.Timers.Timer timersend = new System.Timers.Timer();
        /// <summary>
        /// Default wait in milliseconds for ReciveMsg(byte, int), the only overload here without a
        /// timeout argument; the other methods use the timeout they are given.
        /// </summary>
        int timeout = 2000;
        int raudrate = 9600;
        Parity parity = Parity.None;
        StopBits stopbits = StopBits.One;
        int databits = 8;
        byte[] receive_buf = new byte[5000];
        /// <summary>
        /// Number of bytes stored in receive_buf since the last send. It is volatile because the
        /// wait loops read it without taking the lock and must see each update made on the receive
        /// thread.
        /// </summary>
        volatile int reive_count = 0;
        /// <summary>
        /// True when the Model_Clase line mode is 0: commands are written whole and replies start
        /// at receive_buf[0]. Otherwise bytes are written one at a time, and the reply is read
        /// after as many leading bytes as were sent.
        /// </summary>
        bool isdoublesingle = true;
        #endregion
        #region 属性
        private string comName;
        public SerialPort Sp
        {
            get
            {
                return sp;
            }
            set
            {
                sp = value;
            }
        }
        public System.Timers.Timer Timersend
        {
            get
            {
                return timersend;
            }
            set
            {
                timersend = value;
            }
        }

        ///<summary>
        ///波特率
        /// </summary>
        public int Raudrate
        {
            set { raudrate = value; }
            get { return raudrate; }
        }
        /// <summary>
        /// 校验位
        /// </summary>
        public Parity Parity
        {
            set { parity = value; }
            get { return parity; }
        }

        /// <summary>
        /// 停止位
        /// </summary>
        public StopBits Stopbits
        {
            set { stopbits = value; }
            get { return stopbits; }
        }

        /// <summary>
        /// 数据位
        /// </summary>
        public int Databits
        {
            set { databits = value; }
            get { return databits; }
        }

        public string ComName
        {
            set { comName = value; }
            get { return comName; }
        }

        public int Timeout
        {
            set { timeout = value; }
            get { return timeout; }
        }




        #endregion

        public static Model_Clase portmodel;

        #region  SetComPort 设置串口
        /// <summary>
        /// 设置串口
        /// </summary>
        /// <param name="mode"></param>
        private void sedserial(Model_Clase mode)
        {
            // Values come from mode; the matching properties of this class are not read here.
            sp.BaudRate = mode.raudrate;
            sp.Parity = mode.parity;
            sp.StopBits = mode.stopbits;
            sp.DataBits = mode.databits;
            sp.Handshake = Handshake.None;
            // Subscribes once each time openPort opens a closed port. closePort unsubscribes while
            // the port is open, which keeps the two balanced.
            sp.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
            this.sp.ReadTimeout = 1000;
            this.sp.WriteTimeout = 1000;
            this.isdoublesingle = mode.linesingle == 0;
        }
        #endregion

        #region 接收中断
        public void serialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // SerialPort raises this on a worker thread. The wait loops in the send methods watch
            // reive_count, which only this handler advances.
            // The lock keeps sendbyte's discard and reset from falling between the read and the
            // append below.
            lock (receive_buf)
            {
                // Takes only what the driver holds at this moment; later parts of the same reply
                // arrive in further events and are appended after these.
                int n = this.sp.BytesToRead; //n为接收字节长度  
                if (n <= 0) return;
                byte[] buf = new byte[n];
                sp.Read(buf, 0, n); //串口读取
                // Stops at the 5000-byte end of the buffer: with 4998 bytes held and n = 5, two
                // bytes are stored and three are read and dropped.
                for (int i = 0; i < n && reive_count < receive_buf.Length; i++)
                {
                    receive_buf[reive_count] = buf[i];
                    reive_count++;
                }
            }
        }
        #endregion

        #region 串口初始化
        /// <summary>
        /// 新建串口
        /// </summary>
        public void NewSerialPort()
        {
            // Creates a port only when Sp was set to null; otherwise renames the existing one,
            // which SerialPort allows only while it is closed and rejects with
            // InvalidOperationException when open.
            if (sp == null)
            {
                sp = new SerialPort(ComName);
            }
            else
            {
                sp.PortName = ComName;
            }
        }
        #endregion
        #region 打开串口
        /// <summary>
        /// 打开一个串口
        /// </summary>
        public void openPort(Model_Clase mode)
        {
            // Does nothing when the port is already open, so a new mode's settings take effect
            // only after closing and reopening.
            if (sp == null) return;
            if (sp.IsOpen == false)
            {
                sedserial(mode);
                sp.Open();
                System.Threading.Thread.Sleep(100);
            }
        }
        #endregion
        #region 关闭串口
        /// <summary>
        /// 关闭串口
        /// </summary>
        public void closePort()
        {
            if (sp == null) return;

            // Detaches the handler only while the port is open, matching the subscription made
            // when openPort opened it.
            if (sp.IsOpen == true) sp.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(serialPort_DataReceived);
            // closePort always blocks for about one second, even when the port is already closed.
            System.Threading.Thread.Sleep(1000);
            sp.Close();

        }
        #endregion

        #region 发送接收帧数据
        public void sendbyte(byte[] send)
        {
            System.Threading.Thread.Sleep(5);//毫秒
            // Bytes still in the driver's input buffer are cleared before the command is written,
            // and the count is reset with them. Only data read after this point reaches receive_buf.
            lock (receive_buf)
            {
                sp.DiscardInBuffer();
                reive_count = 0;
            }
            if (this.isdoublesingle)
            {
                sp.Write(send, 0, send.Count());
            }
            else
            {
                // In byte-by-byte mode each byte goes to Write separately, in order.
                for (int i = 0; i < send.Count(); i++)
                {
                    sp.Write(send, i, 1);
                }
            }
        }

        /// <summary>
        /// Writes the single byte the same way in both line modes, after the same discard and reset
        /// as the array overload.
        /// </summary>
        public void sendbyte(byte send)
        {
            System.Threading.Thread.Sleep(5);//毫秒
            lock (receive_buf)
            {
                sp.DiscardInBuffer();
                reive_count = 0;
            }
            byte[] buf = new byte[1] { send };
            sp.Write(buf, 0, 1);
        }
        //发送返回指令
        #region 发送收到
        public void sendReceiveByte(byte[] send, byte[] receive, int timeout)
        {
            // Sends send and returns once the reply equals receive, or throws TimeoutException
            // after timeout ms. In byte-by-byte mode, with 3 bytes sent and 2 expected, it waits
            // for 5 bytes and compares receive_buf[3] and [4] with receive[0] and [1].
            bool b = true;
            reive_count = 0;
            this.sendbyte(send);
            // The timer is only restarted with the timeout as its interval; the wait below
            // measures elapsed time itself through Environment.TickCount.
            timersend.Enabled = false;
            timersend.Interval = timeout;
            timersend.Enabled = true;
            // TickCount differences stay correct across its wraparound as long as timeout is below
            // about 24.8 days.
            int start = Environment.TickCount;
            if (this.isdoublesingle)
            {
                // Busy-waits on reive_count without sleeping, so the calling thread stays fully
                // occupied until the bytes arrive or the timeout throws.
                while (reive_count < receive.Count())
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }
            else
            {
                while (reive_count < receive.Count() + send.Count())
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }

            // The comparison repeats until every expected byte matches, so a return means the full
            // match was seen. A reply that is short, or still differs once timeout ms have passed
            // since the send, throws TimeoutException.
            while (b)
            {
                b = false;
                if (this.isdoublesingle)
                {
                    // With an empty receive array in whole-array mode, the wait ends at once and
                    // this loop finds no mismatch, so the method returns immediately.
                    for (int i = 0; i < receive.Count(); i++)
                    {
                        if (receive_buf[i] != receive[i])
                        {
                            b = true;
                        }
                    }
                }
                else
                {
                    for (int i = send.Count(); i < send.Count() + receive.Count(); i++)
                    {
                        if (receive_buf[i] != receive[i - send.Count()])
                        {
                            b = true;
                        }
                    }
                }
                if (b && Environment.TickCount - start >= timeout) throw new TimeoutException();
            }
        }

        /// <summary>
        /// Same exchange for a one-byte command sent through sendbyte(byte). In byte-by-byte mode
        /// the reply starts at receive_buf[1]: expecting 2 bytes, it waits for 3 and compares
        /// receive_buf[1] and [2].
        /// </summary>
        public void sendReceiveByte(byte send, byte[] receive, int timeout)
        {
            bool b = true;
            reive_count = 0;
            this.sendbyte(send);
            timersend.Enabled = false;
            timersend.Interval = timeout;
            timersend.Enabled = true;
            int start = Environment.TickCount;
            if (this.isdoublesingle)
            {
                while (reive_count < receive.Count())
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }
            else
            {
                while (reive_count < receive.Count() + 1)
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }

            }
            while (b)
            {
                b = false;
                if (this.isdoublesingle)
                {
                    for (int i = 0; i < receive.Count(); i++)
                    {
                        if (receive_buf[i] != receive[i])
                        {
                            b = true;
                        }
                    }
                }
                else
                {
                    for (int i = 1; i < 1 + receive.Count(); i++)
                    {
                        if (receive_buf[i] != receive[i - 1])
                        {
                            b = true;
                        }
                    }
                }
                if (b && Environment.TickCount - start >= timeout) throw new TimeoutException();
            }
        }
        /// <summary>
        /// Expects a single reply byte: receive_buf[0] in whole-array mode, or
        /// receive_buf[send.Count()] in byte-by-byte mode, which is index 4 after a 4-byte command.
        /// </summary>
        public void sendReceiveByte(byte[] send, byte receive, int timeout)
        {
            bool b = true;
            reive_count = 0;
            this.sendbyte(send);
            timersend.Enabled = false;
            timersend.Interval = timeout;
            timersend.Enabled = true;
            int start = Environment.TickCount;

            if (this.isdoublesingle)
            {
                while (reive_count < 1)
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }
            else
            {
                while (reive_count < send.Count() + 1)
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }
            while (b)
            {
                b = false;
                if (this.isdoublesingle)
                {
                    for (int i = 0; i < 1; i++)
                    {
                        if (receive_buf[i] != receive)
                        {
                            b = true;
                        }
                    }
                }
                else
                {
                    for (int i = send.Count(); i < 1 + send.Count(); i++)
                    {
                        if (receive_buf[i] != receive)
                        {
                            b = true;
                        }
                    }
                }
                if (b && Environment.TickCount - start >= timeout) throw new TimeoutException();
            }
        }


        /// <summary>
        /// Its body matches sendReceiveByte(byte[], byte, int) step for step; the port settings are
        /// left as they are.
        /// </summary>
        public void sendReceiveByteChangeRaudrate(byte[] send, byte receive, int timeout)
        {
            bool b = true;
            reive_count = 0;
            this.sendbyte(send);
            timersend.Enabled = false;
            timersend.Interval = timeout;
            timersend.Enabled = true;
            int start = Environment.TickCount;
            if (this.isdoublesingle)
            {
                while (reive_count < 1)
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }
            else
            {
                while (reive_count < send.Count() + 1)
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }
            while (b)
            {
                b = false;
                if (this.isdoublesingle)
                {
                    for (int i = 0; i < 1; i++)
                    {
                        if (receive_buf[i] != receive)
                        {
                            b = true;
                        }
                    }
                }
                else
                {
                    for (int i = send.Count(); i < 1 + send.Count(); i++)
                    {
                        if (receive_buf[i] != receive)
                        {
                            b = true;
                        }
                    }
                }
                if (b && Environment.TickCount - start >= timeout) throw new TimeoutException();
            }
        }


        //获取一个字节数据
        //byte sendbyte,发送的单字节数据
        //byte  receive,接收的单字节数据
        //int  timeout,超时等待时间
        public void sendReceiveByte(byte send, byte receive, int timeout)
        {
            // Wraps the byte in an array and sends it through sendbyte(byte[]), so in byte-by-byte
            // mode it waits for 2 bytes and checks only receive_buf[1].
            bool b = true;
            reive_count = 0;
            this.sendbyte(new byte[] { send });
            timersend.Enabled = false;
            timersend.Interval = timeout;
            timersend.Enabled = true;
            int start = Environment.TickCount;

            if (this.isdoublesingle)
            {
                while (reive_count < 1)
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }
            else
            {
                while (reive_count < 2)
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }
            while (b)
            {
                b = false;
                if (this.isdoublesingle)
                {
                    for (int i = 0; i < 1; i++)
                    {
                        if (receive_buf[i] != receive)
                        {
                            b = true;
                        }
                    }
                }
                else
                {
                    for (int i = 1; i < 2; i++)
                    {
                        if (receive_buf[i] != receive)
                        {
                            b = true;
                        }
                    }
                }
                if (b && Environment.TickCount - start >= timeout) throw new TimeoutException();
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// 给出回复数组，返回数据数组
        /// </summary>
        /// <param name="send">回复数组</param>
        /// <param name="relength">等待接收的数据长度</param>
        /// <returns></returns>
        public byte[] ReciveMsg(byte[] send, int relength, int timeout)
        {
            // Sends send and returns relength reply bytes copied from receive_buf without checking
            // their content, or throws TimeoutException after timeout ms. In byte-by-byte mode,
            // with 2 bytes sent and relength 4, it waits for 6 bytes and returns receive_buf[2]
            // through [5].
            reive_count = 0;
            sendbyte(send);
            timersend.Enabled = false;
            timersend.Interval = timeout;
            timersend.Enabled = true;
            int start = Environment.TickCount;
            // A negative relength throws here. A total wait count above 5000 can never be reached
            // because the handler stops storing there, so that call ends in TimeoutException.
            byte[] receiveRes = new byte[relength];
            if (this.isdoublesingle)
            {
                while (reive_count < relength)
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }
            else
            {
                while (reive_count < send.Count() + relength)
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }
            // The copy runs after the wait, so bytes that arrive later stay in receive_buf until
            // the next send clears it.
            if (this.isdoublesingle)
            {
                for (int i = 0; i < relength; i++)
                {
                    receiveRes[i] = receive_buf[i];
                }
            }
            else
            {
                for (int i = 0; i < relength; i++)
                {
                    receiveRes[i] = receive_buf[i + send.Count()];
                }
            }
            return receiveRes;
        }

        /// <summary>
        /// Waits up to the Timeout property value (2000 ms unless changed) and sends through
        /// sendbyte(byte), so in byte-by-byte mode the result is copied from receive_buf[1] onward.
        /// </summary>
        public byte[] ReciveMsg(byte send, int relength)
        {
            reive_count = 0;
            sendbyte(send);
            timersend.Enabled = false;
            timersend.Interval = timeout;
            timersend.Enabled = true;
            int start = Environment.TickCount;
            byte[] receiveRes = new byte[relength];
            if (this.isdoublesingle)
            {
                while (reive_count < relength)
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }
            else
            {
                while (reive_count < 1 + relength)
                {
                    if (Environment.TickCount - start >= timeout) throw new TimeoutException();
                }
            }
            if (this.isdoublesingle)
            {
                for (int i = 0; i < relength; i++)
                {
                    receiveRes[i] = receive_buf[i];
                }
            }
            else
            {
                for (int i = 0; i < relength; i++)
                {
                    receiveRes[i] = receive_buf[i + 1];
                }
            }
            return receiveRes;
        }
    }

    public static class xmlwr
    {
        /// <summary>
        /// Writes the five settings of model into the configuration file and keeps its other
        /// content. A missing file is started with a configuration root, and a missing appSettings
        /// element is added.
        /// </summary>
        public static void SaveConfig(Model_Clase model)
        {
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument(); //Create an XML document object
            // The path is the current AppDomain's configuration file, normally the executable's
            // .config file.
            string path = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            if (System.IO.File.Exists(path))
            {
                xDoc.Load(path);
            }
            else
            {
                xDoc.AppendChild(xDoc.CreateElement("configuration"));
            }
            XmlNode appSettings = xDoc.DocumentElement.SelectSingleNode("appSettings");
            if (appSettings == null)
            {
                appSettings = xDoc.DocumentElement.AppendChild(xDoc.CreateElement("appSettings"));
            }
            // Enum values are stored by name through ToString, so Parity.None becomes "None"; the
            // numbers are stored as decimal text.
            SetAppSetting(appSettings, "raudrate", model.raudrate.ToString());
            SetAppSetting(appSettings, "parity", model.parity.ToString());
            SetAppSetting(appSettings, "stopbits", model.stopbits.ToString());
            SetAppSetting(appSettings, "databits", model.databits.ToString());
            SetAppSetting(appSettings, "linesingle", model.linesingle.ToString());
            // Save overwrites the file at path. An XmlException from Load on a malformed file, or
            // an IO error from Save, propagates to the caller.
            xDoc.Save(path);
        }

        /// <summary>
        /// Sets the value of the add element with this key, adding the element where it is missing.
        /// </summary>
        private static void SetAppSetting(XmlNode appSettings, string key, string value)
        {
            // Matches on the key attribute; if several add elements share a key, only the first in
            // document order is updated.
            XmlElement add = (XmlElement)appSettings.SelectSingleNode("add[@key='" + key + "']");
            if (add == null)
            {
                add = appSettings.OwnerDocument.CreateElement("add");
                add.SetAttribute("key", key);
                appSettings.AppendChild(add);
            }
            // Only the value attribute is replaced; any other attributes on an existing element
            // are kept.
            add.SetAttribute("value", value);
        }
    }

}
