// Stand-in for AForge.NET (AForge.Video.DirectShow, AForge.Controls): only the members
// CameraPage calls. Its cameras are picture files: ROBOSHARP_CAMERA names one or more,
// separated by the path separator; a running camera re-reads its file ten times a second.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using AForge.Video.DirectShow;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public sealed class FilterInfo
    {
        public string Name;
        public string MonikerString;
    }

    public sealed class FilterInfoCollection
    {
        private readonly List<FilterInfo> items = new List<FilterInfo>();

        public FilterInfoCollection(Guid category)
        {
            string files = Environment.GetEnvironmentVariable("ROBOSHARP_CAMERA");
            if (string.IsNullOrEmpty(files) || category != FilterCategory.VideoInputDevice)
                return;
            foreach (string file in files.Split(Path.PathSeparator))
            {
                if (file.Length > 0)
                    items.Add(new FilterInfo { Name = "Picture " + Path.GetFileName(file), MonikerString = file });
            }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public FilterInfo this[int index]
        {
            get { return items[index]; }
        }
    }

    public sealed class VideoCaptureDevice
    {
        private readonly string path;
        private Thread worker;
        private volatile bool stopping;

        /// <summary>
        /// A plain Action&lt;Bitmap&gt;, unlike AForge's NewFrame, which passes a NewFrameEventArgs
        /// and disposes the frame once the handlers return; here each frame is a fresh Bitmap that
        /// the handler keeps.
        /// </summary>
        public event Action<Bitmap> NewFrame;

        public VideoCaptureDevice(string moniker)
        {
            path = moniker;
        }

        public bool IsRunning
        {
            get { return worker != null && worker.IsAlive; }
        }

        public void Start()
        {
            if (IsRunning)
                return;
            stopping = false;
            worker = new Thread(Run);
            worker.IsBackground = true;
            worker.Start();
        }

        public void SignalToStop()
        {
            stopping = true;
        }

        public void WaitForStop()
        {
            stopping = true;
            if (worker != null)
                worker.Join();
        }

        private void Run()
        {
            while (!stopping)
            {
                Bitmap frame = null;
                try
                {
                    using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
                    using (Bitmap read = new Bitmap(stream))
                        frame = new Bitmap(read);
                }
                catch (Exception)
                {
                }
                Action<Bitmap> handler = NewFrame;
                if (frame != null && handler != null)
                    handler(frame);
                Thread.Sleep(100);
            }
        }
    }
}

namespace AForge.Controls
{
    public sealed class VideoSourcePlayer : Control
    {
        private readonly object gate = new object();
        private VideoCaptureDevice source;
        private Bitmap current;

        public VideoSourcePlayer()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        public VideoCaptureDevice VideoSource
        {
            get { return source; }
            set
            {
                if (source != null)
                    source.NewFrame -= OnNewFrame;
                source = value;
                if (source != null)
                    source.NewFrame += OnNewFrame;
                SetFrame(null);
            }
        }

        public bool IsRunning
        {
            get { return source != null && source.IsRunning; }
        }

        public void Start()
        {
            if (source != null)
                source.Start();
        }

        public void SignalToStop()
        {
            if (source != null)
                source.SignalToStop();
        }

        public void WaitForStop()
        {
            if (source != null)
                source.WaitForStop();
        }

        // A copy of the newest frame, or null; the caller disposes it.
        public Bitmap GetCurrentVideoFrame()
        {
            lock (gate)
                return current == null ? null : new Bitmap(current);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            lock (gate)
            {
                if (current == null)
                    return;
                float scale = Math.Min(ClientSize.Width / (float)current.Width, ClientSize.Height / (float)current.Height);
                int w = (int)(current.Width * scale);
                int h = (int)(current.Height * scale);
                e.Graphics.DrawImage(current, (ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
            }
        }

        /// <summary>
        /// Stores the frame without cloning it, which works only because this stub's device hands
        /// over a fresh Bitmap; AForge's player clones the frame it receives.
        /// </summary>
        private void OnNewFrame(Bitmap frame)
        {
            SetFrame(frame);
        }

        private void SetFrame(Bitmap frame)
        {
            lock (gate)
            {
                if (current != null)
                    current.Dispose();
                current = frame;
            }
            if (IsHandleCreated)
                BeginInvoke(new MethodInvoker(Invalidate));
        }
    }
}
