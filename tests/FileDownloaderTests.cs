/*
 * Each test writes source files of patterned bytes into its own temporary folder, starts the
 * downloader on a Files batch that copies each source to its path plus ".copy", and waits for
 * OnStop before checking events and the result XML. xUnit creates a new instance for every test,
 * so the folder, downloader, provider, handler lists and result belong to one test only, and
 * Dispose cleans them up. Run resets the shared stopped event before each Start, so repeated runs
 * in one test each wait for their own OnStop. Tests that need separate subscriptions create extra
 * providers on the same downloader.
 */
namespace FileDownloader.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Each job of the library, run under Mono against the stand-in component in stubs/.
    /// </summary>
    public class FileDownloaderTests : IDisposable
    {
        /// <summary>
        /// A random name gives each test instance a fresh folder under the temp path.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly CFileDownloader downloader = new CFileDownloader();
        private readonly _IBaseFileDownloaderEvents_Event events;
        private readonly ManualResetEvent stopped = new ManualResetEvent(false);
        private readonly List<int> started = new List<int>();
        private readonly List<int> finished = new List<int>();
        /// <summary>
        /// Set by the OnStop handler to the Result XML of the latest run.
        /// </summary>
        private string result;

        /// <summary>
        /// The folder must exist before Source writes into it, and the handlers must be attached
        /// before any Start.
        /// </summary>
        public FileDownloaderTests()
        {
            Directory.CreateDirectory(this.folder);
            this.events = Provider(this.downloader);
            // The result is stored before Set, so after WaitOne the test reads this run's XML.
            this.events.OnStop += xml => { this.result = xml; this.stopped.Set(); };
            this.events.OnFileStart += index => this.started.Add(index);
            this.events.OnFileFinish += index => this.finished.Add(index);
        }

        /// <summary>
        /// The provider is disposed first; the recursive delete then removes both the sources and
        /// their .copy files.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable) this.events).Dispose();
            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void StartDownloadsTheBatchAndReportsEachEvent()
        {
            string first = this.Source("first", 300000), second = this.Source("second", 1234);
            var sizes = new Dictionary<int, ulong>();
            int percent = 0, speeds = 0;
            // Keeps the last size reported for each index, which should equal the full length once
            // the file is done.
            this.events.OnFileCurrentSize += (index, size) => sizes[index] = size;
            // Keeps the highest percentage seen, which must reach 100.
            this.events.OnProgress += (index, value) => percent = Math.Max(percent, value);
            this.events.OnDownloadSpeed += speed => speeds++;

            this.Run(first, second);

            Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(first + ".copy"));
            Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(second + ".copy"));
            Assert.Equal(new[] { 0, 1 }, this.started);
            Assert.Equal(new[] { 0, 1 }, this.finished);
            Assert.Equal(300000UL, sizes[0]);
            Assert.Equal(1234UL, sizes[1]);
            Assert.Equal(100, percent);
            Assert.True(speeds > 0);
            // Size is the byte count, and the XML has no whitespace between elements.
            Assert.Equal("<Result><File Index=\"0\" Status=\"Finished\" Size=\"300000\"/><File Index=\"1\" Status=\"Finished\" Size=\"1234\"/></Result>", this.result);
        }

        [Fact]
        public void MissingSourceIsReportedAndTheBatchGoesOn()
        {
            var errors = new List<int>();
            this.events.OnFileError += index => errors.Add(index);

            // The first path is never created, so index 0 fails while index 1 still copies.
            this.Run(Path.Combine(this.folder, "missing"), this.Source("present", 10));

            Assert.Equal(new[] { 0 }, errors);
            // An errored file raises OnFileError but not OnFileFinish.
            Assert.Equal(new[] { 1 }, this.finished);
            // A failed file is reported with Size 0.
            Assert.Contains("<File Index=\"0\" Status=\"Error\" Size=\"0\"/>", this.result);
        }

        [Fact]
        public void StopFromAnEventEndsTheBatch()
        {
            string second = this.Source("second", 10);
            // Stop is called inside OnFileStart for index 0, so the result lists only that file as
            // Stopped with Size 0 and the second file is never copied.
            this.events.OnFileStart += index => this.downloader.Stop();

            this.Run(this.Source("first", 10), second);

            Assert.Equal("<Result><File Index=\"0\" Status=\"Stopped\" Size=\"0\"/></Result>", this.result);
            Assert.False(File.Exists(second + ".copy"));
        }

        [Fact]
        public void SuspendHoldsTheBatchUntilResume()
        {
            var finishing = new ManualResetEvent(false);
            // Only the first file's start suspends the batch.
            this.events.OnFileStart += index => { if (index == 0) this.downloader.Suspend(); };
            this.events.OnFileFinish += index => finishing.Set();

            // Start is called directly rather than through Run, because the test must act between
            // starting and waiting.
            this.downloader.Start(this.Batch(this.Source("first", 10), this.Source("second", 10)));
            // No OnFileFinish within 500 ms shows the suspended batch is held.
            Assert.False(finishing.WaitOne(500));
            this.downloader.Resume();

            Assert.True(this.stopped.WaitOne(10000));
            Assert.Equal(new[] { 0, 1 }, this.finished);
        }

        [Fact]
        public void RemoveUndoesOneAddAtATime()
        {
            // A provider of its own, so that its last remove releases the connection point.
            var counted = Provider(this.downloader);
            string source = this.Source("file", 10);
            int calls = 0;
            _IBaseFileDownloaderEvents_OnFileStartEventHandler handler = index => calls++;
            // count clears calls, runs a one-file batch and returns how many times the handler
            // fired.
            Func<int> count = () => { calls = 0; this.Run(source); return calls; };

            counted.OnFileStart += handler;
            // The same delegate added twice fires twice for each start.
            counted.OnFileStart += handler;
            Assert.Equal(2, count());
            // Each remove undoes one add, so the count goes from 2 to 1 to 0.
            counted.OnFileStart -= handler;
            Assert.Equal(1, count());
            counted.OnFileStart -= handler;
            Assert.Equal(0, count());
            counted.OnFileStart += handler;
            // A different lambda instance matches no subscription, so nothing is removed and the
            // count stays 1.
            counted.OnFileStart -= index => { };
            Assert.Equal(1, count());
            ((IDisposable) counted).Dispose();
        }

        [Fact]
        public void DisposeDropsEverySubscription()
        {
            // A separate provider, so disposing it leaves the fixture's own subscriptions intact.
            var disposed = Provider(this.downloader);
            int calls = 0;
            disposed.OnFileStart += index => calls++;
            disposed.OnFileFinish += index => calls++;

            ((IDisposable) disposed).Dispose();
            this.Run(this.Source("file", 10));

            Assert.Equal(0, calls);
            // The fixture's handler still sees the finish, which proves the run happened while the
            // disposed provider stayed silent.
            Assert.Equal(new[] { 0 }, this.finished);
        }

        /// <summary>
        /// The .NET runtime creates the provider named by ComEventInterface for a COM object's
        /// events; Mono does not, so the tests do it the same way.
        /// </summary>
        private static _IBaseFileDownloaderEvents_Event Provider(object downloader)
        {
            // Index 0 throws if the interface carries no ComEventInterface attribute.
            var attribute = (ComEventInterfaceAttribute) typeof(_IBaseFileDownloaderEvents_Event).GetCustomAttributes(typeof(ComEventInterfaceAttribute), false)[0];
            return (_IBaseFileDownloaderEvents_Event) Activator.CreateInstance(attribute.EventProvider, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { downloader }, null);
        }

        private string Source(string name, int size)
        {
            string path = Path.Combine(this.folder, name);
            // Byte i is i*7 truncated to a byte, e.g. i=37 gives 259, which becomes 3, so the
            // contents vary and can be compared exactly.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte) (i * 7)).ToArray());
            return path;
        }

        private string Batch(params string[] sources)
        {
            // Url is the file URI of the source path, and Path is the source path plus ".copy".
            return "<Files>" + string.Concat(sources.Select(source => "<File Url=\"" + new Uri(source).AbsoluteUri + "\" Path=\"" + source + ".copy\"/>")) + "</Files>";
        }

        private void Run(params string[] sources)
        {
            this.stopped.Reset();
            this.downloader.Start(this.Batch(sources));
            // The 10-second limit makes a run with no OnStop fail instead of hanging.
            Assert.True(this.stopped.WaitOne(10000));
        }
    }
}
