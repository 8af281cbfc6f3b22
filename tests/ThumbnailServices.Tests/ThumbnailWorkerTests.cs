/*
 * Starts the worker executable under mono as a separate process for each test instance and drives
 * it as a duplex WCF client. The constructor creates a temporary directory, launches the worker
 * under a unique name and retries connecting until it answers. Log messages the worker sends back
 * land in a sink list, which the test polls for an expected error. Dispose kills a worker that is
 * still running and deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceModel;
using ThumbnailServiceCommon;
using ThumbnailServiceCommon.ThumbnailWorker;
using Xunit;

namespace ThumbnailServices.Tests
{
    /// <summary>
    /// The worker program started as the README starts it, with a test as its WCF client.
    /// </summary>
    public class ThumbnailWorkerTests : IDisposable
    {
        /// <summary>
        /// Callback object handed to the InstanceContext, so the worker's Log calls arrive here,
        /// possibly on a thread other than the test's.
        /// </summary>
        class LogSink : IThumbnailWorkerEvents
        {
            public readonly List<string> Lines = new List<string>();

            public void Log(string message, LogType type)
            {
                // The lock keeps concurrent callbacks from adding to the list at the same time.
                lock (Lines) Lines.Add(type + ": " + message);
            }
        }

        readonly string m_dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly LogSink m_sink = new LogSink();
        readonly Process m_process;
        readonly DuplexChannelFactory<IThumbnailWorkerContract> m_factory;
        readonly IThumbnailWorkerContract m_worker;

        public ThumbnailWorkerTests()
        {
            Directory.CreateDirectory(m_dir);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ThumbnailWorker.exe");
            // The same fresh name goes to the process and to the endpoint address, so the client
            // reaches only this test's worker.
            string name = "test" + Guid.NewGuid().ToString("N");
            m_process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + name) { UseShellExecute = false });
            m_factory = new DuplexChannelFactory<IThumbnailWorkerContract>(new InstanceContext(m_sink),
                Utils.GetTcpBinding(exe + ".config", "netPipeBinding"), Utils.GetEndpointAddress(name));
            // The worker needs time to start listening. Each failure waits 200 ms; once i reaches
            // 100 the filter no longer matches and the exception fails the constructor, after
            // roughly 20 seconds.
            for (int i = 0; ; i++)
            {
                try
                {
                    m_worker = m_factory.CreateChannel();
                    m_worker.SubscribeEvents();
                    break;
                }
                catch (Exception) when (i < 100)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        public void Dispose()
        {
            // The test normally ends the worker with Exit, so Kill is needed only when the test
            // failed before that.
            if (!m_process.HasExited)
                m_process.Kill();
            Directory.Delete(m_dir, true);
        }

        static ThumbnailSettings Settings(ThumbnailFormat format, int width, int height, bool keepAspect, string pages)
        {
            return new ThumbnailSettings { Format = format, ThumbWidth = width, ThumbHeight = height, KeepAspectRatio = keepAspect, Pages = PagesCollection.Parse(pages) };
        }

        string WriteImage()
        {
            // Every call rewrites the same file with a 400x200 red image, a 2:1 ratio that the
            // aspect check relies on.
            string path = Path.Combine(m_dir, "photo.png");
            using (var image = new Bitmap(400, 200))
            {
                using (var g = Graphics.FromImage(image)) g.Clear(Color.Red);
                image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        static Size SizeOf(Thumbnail thumbnail)
        {
            // Decoding the returned bytes gives the actual pixel size of the thumbnail.
            using (var image = Image.FromStream(new MemoryStream(thumbnail.Content)))
                return image.Size;
        }

        [Fact]
        public void RendersImagesPagesReportsErrorsAndExits()
        {
            var png = m_worker.GetThumbnails(WriteImage(), m_dir, DocumentType.Image, Settings(ThumbnailFormat.PNG, 100, 80, false, "all"));
            Assert.Single(png);
            Assert.Equal(ThumbnailFormat.PNG, png[0].Format);
            // Without aspect keeping the exact 100x80 box is expected; 0x89 opens the PNG
            // signature.
            Assert.Equal(new Size(100, 80), SizeOf(png[0]));
            Assert.Equal(0x89, png[0].Content[0]);

            var jpeg = m_worker.GetThumbnails(WriteImage(), m_dir, DocumentType.Image, Settings(ThumbnailFormat.JPEG, 100, 80, true, ""));
            Assert.Equal(ThumbnailFormat.JPEG, jpeg[0].Format);
            // With aspect kept, 400x200 fits 100x80 by the smaller factor: 100/400 = 0.25 against
            // 80/200 = 0.4, so 0.25 gives 100x50. 0xFF opens a JPEG start marker.
            Assert.Equal(new Size(100, 50), SizeOf(jpeg[0]));
            Assert.Equal(0xFF, jpeg[0].Content[0]);

            string pdf = Path.Combine(m_dir, "three.pdf");
            // A minimal hand-written PDF declaring three page objects.
            File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj << /Type /Pages /Count 3 >> endobj\n2 0 obj << /Type /Page >> endobj\n3 0 obj << /Type /Page >> endobj\n4 0 obj << /Type /Page >> endobj\n%%EOF");
            Assert.Equal(3, m_worker.GetThumbnails(pdf, m_dir, DocumentType.PDF, Settings(ThumbnailFormat.PNG, 50, 70, false, "")).Length);
            // Pages "1,3" yields two thumbnails, so selected[1] is page 3.
            var selected = m_worker.GetThumbnails(pdf, m_dir, DocumentType.PDF, Settings(ThumbnailFormat.PNG, 50, 70, false, "1,3"));
            Assert.Equal(2, selected.Length);
            Assert.Equal(new Size(50, 70), SizeOf(selected[1]));

            string text = Path.Combine(m_dir, "notes.txt");
            File.WriteAllText(text, "hello");
            Assert.Single(m_worker.GetThumbnails(text, m_dir, DocumentType.SimpleText, Settings(ThumbnailFormat.PNG, 50, 70, false, "1")));

            Assert.True(m_worker.CheckOOConnectionStatus());

            // The fault reaches the client directly, while the matching log line comes through the
            // callback and may arrive later, so it is polled for up to 50 × 100 ms.
            Assert.ThrowsAny<Exception>(() => m_worker.GetThumbnails(Path.Combine(m_dir, "missing.pdf"), m_dir, DocumentType.PDF, Settings(ThumbnailFormat.PNG, 50, 70, false, "")));
            for (int i = 0; i < 50 && !m_sink.Lines.Exists(l => l.StartsWith("Error: Document file not found.")); i++)
                System.Threading.Thread.Sleep(100);
            Assert.Contains(m_sink.Lines, l => l.StartsWith("Error: Document file not found."));

            // Exit should stop the worker process, which gets 20 seconds to end.
            m_worker.Exit();
            Assert.True(m_process.WaitForExit(20000));
        }
    }
}
