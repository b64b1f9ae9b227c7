using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SelveRo.Tests;

/// <summary>
/// Runs the portal stand-in (stubs/Portal, built with the tests) on a free loopback port, with the given
/// accounts JSON (default: the stand-in's sample) and serving <see cref="Files"/>; killed on Dispose.
/// </summary>
public sealed class PortalStandIn : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("portal-").FullName;
    readonly Process _process;

    public string Url { get; }

    /// <summary>Folder served for every path outside /api (feeds, launcher feed, download objects).</summary>
    public string Files => Path.Combine(_dir, "files");

    public PortalStandIn(string? accountsJson = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // <repo>/001_SelveRo/tests/SelveRo.Tests/bin/<Configuration>/<tfm>/ -> <repo>/stubs/Portal/bin/<Configuration>/net10.0/
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        string dll = Path.GetFullPath(Path.Combine(bin.FullName, "../../../../../..", "stubs/Portal/bin", bin.Parent!.Name, "net10.0/Portal.dll"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { dll, "--urls", Url, "--files", Files })
            start.ArgumentList.Add(arg);
        Directory.CreateDirectory(Files);
        if (accountsJson != null)
        {
            File.WriteAllText(Path.Combine(_dir, "accounts.json"), accountsJson);
            start.ArgumentList.Add("--accounts");
            start.ArgumentList.Add(Path.Combine(_dir, "accounts.json"));
        }
        _process = Process.Start(start)!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        for (int tries = 0; ; tries++)
        {
            if (_process.HasExited || tries == 300)
            {
                Dispose();
                throw new InvalidOperationException("The portal stand-in did not start: " + dll);
            }
            try
            {
                http.GetAsync(Url + "/api/status").Wait();
                return;
            }
            catch (AggregateException)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(_dir, recursive: true);
    }
}
