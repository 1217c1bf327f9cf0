/*
 * Drives the robot over a 115200 baud serial link using a one-line-at-a-time handshake. A queued
 * line is sent only after the previous one is acknowledged by an AckChar byte, or after 120
 * seconds without one. Incoming characters are split into text lines and raised through
 * LineReceived; lines starting >Hy: or >PO: also update the identity or the live joint pose. Port,
 * queue and handshake flag are guarded by gate. Events are raised outside the lock and can fire on
 * the serial receive thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RoboSharpControl {
    internal sealed class RobotSerial : IDisposable
    {
        /// <summary>
        /// Single bytes sent outside the line queue. AckChar is the byte the robot returns to
        /// release the next queued line.
        /// </summary>
        public const byte PingChar = 7;
        public const byte AckChar = 6;
        public const byte AbortChar = 8;
        public const byte ResumeChar = 1;

        private readonly object gate = new object();
        /// <summary>
        /// Holds a partial incoming line across reads until a CR or LF arrives.
        /// </summary>
        private readonly StringBuilder rxLine = new StringBuilder();
        private readonly Queue<string> txQueue = new Queue<string>();
        private SerialPort port;
        /// <summary>
        /// Set from sending a line until its acknowledgement, the timeout, Abort, Close or a
        /// reopen. While it is set, Pump sends nothing.
        /// </summary>
        private bool waitingAck;
        private DateTime ackWaitStarted;
        /// <summary>
        /// Keeps the last parsed pose, so a &gt;PO: line that gives only some axes keeps the
        /// others.
        /// </summary>
        private ArmKinematics.Pose lastLivePose;
        private string lastIdent = "";

        public event Action<string> LineReceived;
        public event Action<string> StatusChanged;
        public event Action<ArmKinematics.Pose> PositionReceived;

        public bool IsOpen
        {
            get
            {
                lock (gate)
                    return port != null && port.IsOpen;
            }
        }

        public int QueuedCount
        {
            get
            {
                lock (gate)
                    return txQueue.Count;
            }
        }

        /// <summary>
        /// Busy while a sent line still awaits its acknowledgement or more lines remain queued.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                lock (gate)
                    return waitingAck || txQueue.Count > 0;
            }
        }

        public string LastIdent
        {
            get { return lastIdent; }
        }

        /// <summary>
        /// Closes any earlier port first. The new port is published and the queue reset only after
        /// sp.Open succeeds, so a failing Open throws to the caller and leaves no port set.
        /// </summary>
        public void Open(string portName)
        {
            Close();
            SerialPort sp = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            sp.NewLine = "\n";
            sp.ReadTimeout = 200;
            sp.WriteTimeout = 500;
            sp.DtrEnable = true;
            sp.RtsEnable = true;
            sp.DataReceived += OnDataReceived;
            sp.Open();
            lock (gate)
            {
                port = sp;
                waitingAck = false;
                txQueue.Clear();
            }
            // Mono never raises DataReceived: poll the open port instead.
            if (Type.GetType("Mono.Runtime") != null)
                new Thread(delegate() { while (sp.IsOpen) { OnDataReceived(sp, null); Thread.Sleep(20); } }) { IsBackground = true }.Start();
            RaiseStatus("Opened " + portName);
            // The ping goes out at once as a raw byte, then the setup lines are queued. Pump
            // writes the first queued line immediately, and each of the rest waits for an
            // acknowledgement.
            SendRaw(new byte[] { PingChar });
            EnqueueLine("M211 S0");
            EnqueueLine("G90");
            EnqueueLine("M780 S1");
        }

        /// <summary>
        /// Detaches the port under the lock and closes it outside the lock, so concurrent senders
        /// see null and stop. Errors while closing are ignored. With no port open, it returns
        /// without raising a status.
        /// </summary>
        public void Close()
        {
            SerialPort sp;
            lock (gate)
            {
                sp = port;
                port = null;
                txQueue.Clear();
                waitingAck = false;
            }
            if (sp == null)
                return;
            try
            {
                sp.DataReceived -= OnDataReceived;
                sp.Close();
                sp.Dispose();
            }
            catch
            {
            }
            RaiseStatus("Closed");
        }

        /// <summary>
        /// Drops the line silently when it is empty or no port is open. Otherwise the line is
        /// queued and Pump tries to send it at once.
        /// </summary>
        public void EnqueueLine(string line)
        {
            if (String.IsNullOrEmpty(line))
                return;
            lock (gate)
            {
                if (port == null || !port.IsOpen)
                    return;
                txQueue.Enqueue(line);
            }
            Pump();
        }

        /// <summary>
        /// Discards all queued lines and writes this one even if an acknowledgement is still
        /// pending. Pump then sends nothing more until this line's own acknowledgement or the
        /// timeout.
        /// </summary>
        public void SendImmediate(string line)
        {
            lock (gate)
            {
                txQueue.Clear();
                waitingAck = true;
                ackWaitStarted = DateTime.UtcNow;
            }
            WriteLine(line);
        }

        /// <summary>
        /// Clears the queue and the handshake so nothing further goes out from the queue, then
        /// sends the abort byte directly.
        /// </summary>
        public void Abort()
        {
            lock (gate)
            {
                txQueue.Clear();
                waitingAck = false;
            }
            SendRaw(new byte[] { AbortChar });
        }

        public void Resume()
        {
            SendRaw(new byte[] { ResumeChar });
        }

        public void Ping()
        {
            SendRaw(new byte[] { PingChar });
        }

        /// <summary>
        /// Sends at most one line per call. While an acknowledgement is pending it sends nothing,
        /// unless 120000 ms have passed since the last send; then the wait is dropped and the next
        /// line goes. The line is dequeued and the wait armed under the lock, but written outside
        /// it. The timeout is checked only when Pump runs.
        /// </summary>
        public void Pump()
        {
            string line = null;
            lock (gate)
            {
                if (port == null || !port.IsOpen)
                    return;
                if (waitingAck)
                {
                    if ((DateTime.UtcNow - ackWaitStarted).TotalMilliseconds < 120000.0)
                        return;
                    waitingAck = false;
                }
                if (txQueue.Count == 0)
                    return;
                line = txQueue.Dequeue();
                waitingAck = true;
                ackWaitStarted = DateTime.UtcNow;
            }
            WriteLine(line);
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Appends a newline when the line lacks one. The sent text, or the write error, is
        /// reported through StatusChanged instead of being thrown.
        /// </summary>
        private void WriteLine(string line)
        {
            SerialPort sp;
            lock (gate)
                sp = port;
            if (sp == null || !sp.IsOpen)
                return;
            try
            {
                sp.Write(line);
                if (!line.EndsWith("\n"))
                    sp.Write("\n");
                RaiseStatus("> " + line.TrimEnd());
            }
            catch (Exception ex)
            {
                RaiseStatus("TX " + ex.Message);
            }
        }

        /// <summary>
        /// Writes raw bytes with no newline and no status echo; a write error becomes a status
        /// message.
        /// </summary>
        private void SendRaw(byte[] bytes)
        {
            SerialPort sp;
            lock (gate)
                sp = port;
            if (sp == null || !sp.IsOpen)
                return;
            try
            {
                sp.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                RaiseStatus("TX " + ex.Message);
            }
        }

        /// <summary>
        /// Exceptions from parsing or from event handlers are logged here instead of escaping the
        /// receive thread.
        /// </summary>
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                OnDataReceivedCore(sender);
            }
            catch (Exception ex)
            {
                CloseLog.Write("Serial DataReceived", ex);
            }
        }

        private void OnDataReceivedCore(object sender)
        {
            SerialPort sp = sender as SerialPort;
            if (sp == null)
                return;
            string data;
            try
            {
                data = sp.ReadExisting();
            }
            catch
            {
                return;
            }
            if (String.IsNullOrEmpty(data))
                return;
            // An AckChar clears the wait and sends the next queued line at once, even in the
            // middle of a text line. CR or LF ends a non-empty line, and other control characters
            // are dropped. For example, "ok\r\n" yields the single line "ok", because the LF after
            // the CR finds an empty buffer.
            for (int i = 0; i < data.Length; i++)
            {
                char ch = data[i];
                if (ch == AckChar)
                {
                    lock (gate)
                        waitingAck = false;
                    Pump();
                }
                else if (ch == '\r' || ch == '\n')
                {
                    if (rxLine.Length > 0)
                    {
                        string line = rxLine.ToString();
                        rxLine.Length = 0;
                        HandleLine(line);
                    }
                }
                else if (ch >= ' ')
                {
                    rxLine.Append(ch);
                }
            }
        }

        /// <summary>
        /// Every line is raised first. &gt;Hy: lines also become LastIdent and a status message,
        /// and &gt;PO: lines update the live pose.
        /// </summary>
        private void HandleLine(string line)
        {
            RaiseLine(line);
            if (line.StartsWith(">Hy:"))
            {
                lastIdent = line;
                RaiseStatus(line);
            }
            if (line.StartsWith(">PO:"))
                ParsePo(line);
        }

        /// <summary>
        /// Parses colon-separated fields after the &gt;PO: prefix, each an axis letter followed by
        /// an invariant-culture number; X, Y, Z and A map to J1-J4. For example,
        /// "&gt;PO:X10.5:Y90:Z-3" sets J1 10.5, J2 90 and J3 -3, and keeps J4 from the last pose.
        /// Unknown letters and unparsable numbers are skipped, and a line with no valid axis raises
        /// nothing.
        /// </summary>
        private void ParsePo(string line)
        {
            ArmKinematics.Pose pose = lastLivePose;
            string[] parts = line.Substring(4).Split(':');
            bool any = false;
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                if (part.Length < 2)
                    continue;
                char axis = part[0];
                float value;
                if (!float.TryParse(part.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    continue;
                if (axis == 'X')
                {
                    pose.J1Deg = value;
                    any = true;
                }
                else if (axis == 'Y')
                {
                    pose.J2Deg = value;
                    any = true;
                }
                else if (axis == 'Z')
                {
                    pose.J3Deg = value;
                    any = true;
                }
                else if (axis == 'A')
                {
                    pose.J4Deg = value;
                    any = true;
                }
            }
            if (!any)
                return;
            lastLivePose = pose;
            Action<ArmKinematics.Pose> handler = PositionReceived;
            if (handler != null)
                handler(pose);
        }

        private void RaiseLine(string line)
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot leave a null delegate.
            Action<string> handler = LineReceived;
            if (handler != null)
                handler(line);
        }

        private void RaiseStatus(string text)
        {
            Action<string> handler = StatusChanged;
            if (handler != null)
                handler(text);
        }
    }
}
