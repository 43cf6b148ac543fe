/*
 * Starts the launcher in one of three ways: preview mode, test mode, or normal single-instance
 * mode. In normal mode a named mutex detects a running copy, and a named auto-reset event lets a
 * second start ask that copy to come to the front. ActivateExisting is the second start's side of
 * that signal. When the event can't be opened, it falls back to finding the window by its title.
 * The two HttpMessageHandler classes answer requests in memory, so download code can be tested
 * against full and partial-range replies.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;

static class Program {
    [STAThread]
    static int Main(string[] args) {
        // This is a process-wide setting, so it is made before any web request is sent.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        try {
            string previewState = Option(args, "--preview-state=");
            string previewPage = Option(args, "--preview-page=");
            string screenshotPath = Option(args, "--screenshot=");
            // Preview mode never touches the mutex, so a preview can run while a normal launcher
            // is open.
            if (previewState != null) {
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                System.Windows.Forms.Application.Run(new LauncherForm(previewState, previewPage, screenshotPath));
                return 0;
            }
            // Any other first argument beginning with "--" runs the tests, and their result
            // becomes the exit code.
            if (args.Length > 0 && args[0].StartsWith("--", StringComparison.Ordinal)) return LauncherTests.Run(args);
            bool createdNew;
            // When createdNew is false, another process already owns the name. The mutex stays
            // held until Run returns and this using block ends.
            using (Mutex singleInstance = new Mutex(true, @"Local\ChronicleLimgraveLauncher", out createdNew)) {
                if (!createdNew) {
                    ActivateExisting();
                    return 0;
                }
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                // The event is created before the form is shown, which is why a second start may
                // briefly fail to open it. AutoReset means each Set wakes exactly one callback.
                using (EventWaitHandle activate = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ChronicleLimgraveLauncherActivate"))
                using (LauncherForm form = new LauncherForm()) {
                    // With a timeout of -1 and executeOnlyOnce false, every later activation fires
                    // the callback again, on a thread-pool thread.
                    RegisteredWaitHandle registration = ThreadPool.RegisterWaitForSingleObject(activate, delegate(object state, bool timedOut) { if (!timedOut) form.BringToFrontWindow(); }, null, -1, false);
                    try {
                        System.Windows.Forms.Application.Run(form);
                    } finally {
                        // Unregistering in finally stops callbacks from reaching the form after
                        // Run returns and the form is disposed.
                        registration.Unregister(null);
                    }
                }
            }
            return 0;
        } catch (Exception ex) {
            Console.Error.WriteLine(ex);
            return 1;
        }
    }
    static void ActivateExisting() {
        try { LauncherForm.AllowSetForegroundWindow(-1); } catch (Exception) { }
        // Opening the event is retried 6 times, 50 ms apart (about 300 ms in all), in case the
        // first instance owns the mutex but hasn't created the event yet. Any other error ends the
        // retries at once.
        for (int attempt = 0; attempt < 6; attempt++) {
            try {
                using (EventWaitHandle activate = EventWaitHandle.OpenExisting(@"Local\ChronicleLimgraveLauncherActivate")) {
                    activate.Set();
                    return;
                }
            } catch (WaitHandleCannotBeOpenedException) { Thread.Sleep(50); } catch (Exception) { break; }
        }
        try {
            IntPtr handle = LauncherForm.FindWindow(null, "编年 CHRONICLE");
            if (handle != IntPtr.Zero) {
                LauncherForm.ShowWindow(handle, 9);
                LauncherForm.SetForegroundWindow(handle);
            }
        } catch (Exception) { }
    }
    static string Option(string[] args, string prefix) {
        // Returns the text after the first matching prefix, or null if none matches. For example,
        // "--screenshot=a.png" gives "a.png", and "--preview-state=" gives "", which is non-null
        // and still selects preview mode.
        foreach (string value in args) if (value.StartsWith(prefix, StringComparison.Ordinal)) return value.Substring(prefix.Length);
        return null;
    }
}

sealed class QuietProgress : IProgress<ProgressInfo> {
    public void Report(ProgressInfo p) { }
}

/// <summary>
/// Serves Body from the requested start offset and records that offset in LastOffset for checks.
/// IgnoreRange answers 200 with the whole body. BadRange moves the Content-Range start one byte
/// past the request.
/// </summary>
sealed class FixtureHandler : HttpMessageHandler {
    internal byte[] Body;
    internal bool IgnoreRange;
    internal bool BadRange;
    internal long LastOffset;
    protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken token) {
        // Single throws on a multi-range request, and From.Value throws on a range with no start.
        long offset = request.Headers.Range == null ? 0 : System.Linq.Enumerable.Single(request.Headers.Range.Ranges).From.Value;
        LastOffset = offset;
        // Example: with a 10-byte Body and a request from 4, the reply is 206 with 6 bytes and
        // Content-Range 4-9/10, or 5-9/10 with BadRange. A request from 0 gets 200.
        HttpResponseMessage response = new HttpResponseMessage(offset > 0 && !IgnoreRange ? HttpStatusCode.PartialContent : HttpStatusCode.OK);
        byte[] part = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(Body, IgnoreRange ? 0 : (int)offset));
        response.Content = new ByteArrayContent(part);
        response.Content.Headers.ContentLength = part.Length;
        if (response.StatusCode == HttpStatusCode.PartialContent) response.Content.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(BadRange ? offset + 1 : offset, Body.Length - 1, Body.Length);
        return System.Threading.Tasks.Task.FromResult(response);
    }
}

/// <summary>
/// Looks up replies by exact absolute URI and returns 404 for unknown ones. Requests counts every
/// call, misses included. Statuses gives a whole reply another status than 200, as a server that
/// refuses with an error body does. A null reply never comes: the request waits until it is
/// cancelled, as a server that hangs does.
/// </summary>
sealed class RouteHandler : HttpMessageHandler {
    internal int Requests;
    internal readonly System.Collections.Generic.Dictionary<string, byte[]> Routes = new System.Collections.Generic.Dictionary<string, byte[]>(StringComparer.Ordinal);
    internal readonly System.Collections.Generic.Dictionary<string, HttpStatusCode> Statuses = new System.Collections.Generic.Dictionary<string, HttpStatusCode>(StringComparer.Ordinal);
    protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken token) {
        Requests++;
        byte[] body;
        if (!Routes.TryGetValue(request.RequestUri.AbsoluteUri, out body)) return System.Threading.Tasks.Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        if (body == null) return System.Threading.Tasks.Task.Delay(Timeout.Infinite, token).ContinueWith(t => new HttpResponseMessage(), System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion);
        if (request.Headers.Range != null) {
            System.Net.Http.Headers.RangeItemHeaderValue range = System.Linq.Enumerable.Single(request.Headers.Range.Ranges);
            // An open end stops at the last byte. For example, with 100 bytes, bytes=40- gives
            // from 40 and to 99, a 60-byte part, and Content-Range 40-99/100.
            long from = range.From ?? 0, to = range.To ?? body.Length - 1;
            byte[] part = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(body, (int)from), (int)(to - from + 1)));
            HttpResponseMessage partial = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(part) };
            partial.Content.Headers.ContentLength = part.Length;
            partial.Content.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(from, to, body.Length);
            return System.Threading.Tasks.Task.FromResult(partial);
        }
        HttpStatusCode status;
        HttpResponseMessage response = new HttpResponseMessage(Statuses.TryGetValue(request.RequestUri.AbsoluteUri, out status) ? status : HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
        response.Content.Headers.ContentLength = body.Length;
        return System.Threading.Tasks.Task.FromResult(response);
    }
}
