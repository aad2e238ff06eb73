using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CheckPrinterPro.App;

/// <summary>
/// Lets one copy run per user session: the first copy listens on a fixed loopback port, a later copy
/// finds the port taken and signals the first one to come to the front. A named Mutex does not
/// cross processes under Mono; a listening socket does, and is freed when a copy crashes.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    private const int Port = 47613;
    private static readonly byte[] Signal = Encoding.ASCII.GetBytes("CheckPrinterPro.Activate\n");
    private readonly TcpListener? _listener;
    private Form? _form;

    public SingleInstanceCoordinator()
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            _listener = listener;
        }
        catch (SocketException)
        {
            // The port is taken: another copy is running.
            _listener = null;
        }
    }

    public bool IsPrimary => _listener is not null;

    /// <summary>
    /// Sends the activation signal to the first copy; a copy that has just exited is ignored.
    /// </summary>
    public void SignalPrimary()
    {
        try
        {
            using var client = new TcpClient();
            if (!client.ConnectAsync(IPAddress.Loopback, Port).Wait(TimeSpan.FromSeconds(3))) return;
            client.GetStream().Write(Signal, 0, Signal.Length);
        }
        catch (Exception exception) when (exception is SocketException or IOException or AggregateException) { }
    }

    /// <summary>
    /// Brings the form to the front whenever another copy signals.
    /// </summary>
    public void Attach(Form form)
    {
        if (_listener is null) return;
        _form = form;
        _ = ListenAsync(_listener);
    }

    private async Task ListenAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception exception) when (exception is ObjectDisposedException or SocketException or InvalidOperationException) { return; }
            using (client)
            {
                if (!ReadSignal(client)) continue;
            }
            var form = _form;
            if (form is { IsHandleCreated: true, IsDisposed: false }) form.BeginInvoke(new Action(() => BringToFront(form)));
        }
    }

    /// <summary>
    /// Only the exact signal counts, so any other local connection to the port changes nothing. Runs
    /// off the UI thread, so the blocking read with a timeout cannot hold up the window.
    /// </summary>
    private static bool ReadSignal(TcpClient client)
    {
        var buffer = new byte[Signal.Length];
        var read = 0;
        try
        {
            var stream = client.GetStream();
            stream.ReadTimeout = 3000;
            while (read < buffer.Length)
            {
                var count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0) return false;
                read += count;
            }
        }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException) { return false; }
        return buffer.SequenceEqual(Signal);
    }

    private static void BringToFront(Form form)
    {
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Show();
        form.BringToFront();
        form.Activate();
    }

    public void Dispose() => _listener?.Stop();
}
