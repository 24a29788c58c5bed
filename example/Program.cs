/*
 * Builds a Files XML batch from URL and PATH argument pairs, hands it to the downloader and prints
 * every event it raises until OnStop delivers the result XML. The event provider is created by
 * reflection around the downloader and gets its handlers before Start is called. The main thread
 * then blocks on a ManualResetEvent that only the OnStop handler sets, disposes the provider and
 * prints the result.
 */
namespace FileDownloader.Example
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Xml.Linq;

    /// <summary>
    /// Downloads a batch of files through the library and prints each event and the result.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Each file needs a URL followed by a path, so zero or an odd count is rejected; three
            // arguments would leave a URL without a path.
            if (args.Length == 0 || args.Length % 2 != 0)
            {
                Console.WriteLine("usage: Example.exe URL PATH [URL PATH ...]");
                return;
            }
            // Pair i uses args[2i] as Url and args[2i+1] as Path, so "a b c d" yields two File
            // elements, a to b and c to d.
            XElement batch = new XElement("Files", Enumerable.Range(0, args.Length / 2).Select(i => new XElement("File", new XAttribute("Url", args[2 * i]), new XAttribute("Path", args[2 * i + 1]))));
            CFileDownloader downloader = new CFileDownloader();
            // The .NET runtime creates the event provider that ComEventInterface names; Mono does not.
            ComEventInterfaceAttribute attribute = (ComEventInterfaceAttribute) typeof(_IBaseFileDownloaderEvents_Event).GetCustomAttributes(typeof(ComEventInterfaceAttribute), false)[0];
            // The provider's constructor takes the downloader as its only argument; NonPublic is
            // in the flags so a non-public constructor is also found.
            _IBaseFileDownloaderEvents_Event events = (_IBaseFileDownloaderEvents_Event) Activator.CreateInstance(attribute.EventProvider, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { downloader }, null);
            ManualResetEvent stopped = new ManualResetEvent(false);
            string result = null;
            events.OnFileStart += index => Console.WriteLine("OnFileStart {0}", index);
            events.OnFileCurrentSize += (index, size) => Console.WriteLine("OnFileCurrentSize {0} {1}", index, size);
            events.OnProgress += (index, percent) => Console.WriteLine("OnProgress {0} {1}%", index, percent);
            events.OnDownloadSpeed += speed => Console.WriteLine("OnDownloadSpeed {0} bytes/s", speed);
            events.OnFileFinish += index => Console.WriteLine("OnFileFinish {0}", index);
            events.OnFileError += index => Console.WriteLine("OnFileError {0}", index);
            // The result is stored before Set, so the main thread reads it once WaitOne returns.
            events.OnStop += xml => { Console.WriteLine("OnStop"); result = xml; stopped.Set(); };
            downloader.Start(batch.ToString(SaveOptions.DisableFormatting));
            // No timeout: if OnStop never fires, the program waits forever.
            stopped.WaitOne();
            ((IDisposable) events).Dispose();
            Console.WriteLine(result);
        }
    }
}
