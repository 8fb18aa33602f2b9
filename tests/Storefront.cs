using System.Diagnostics;
using Xunit;

namespace EvmeDor.Tests;

/// <summary>Starts the storefront stand-in (stubs/Storefront) on 127.0.0.1, points Api at it and keeps
/// Storage's folders in a temporary one; stops it when the tests end.</summary>
public sealed class Storefront : IDisposable
{
    readonly Process _server;
    readonly string _home = Directory.CreateTempSubdirectory("evmedor-").FullName;

    public Storefront()
    {
        // Storage keeps its folders under LocalApplicationData, which is XDG_DATA_HOME here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        var ready = new TaskCompletionSource<string>();
        _server = new Process { StartInfo = new("dotnet", ["run", "--no-build", "--project", Path.Combine(root, "stubs", "Storefront"), "--", "--urls", "http://127.0.0.1:0"]) { RedirectStandardOutput = true } };
        // The trailing slash matters, since Api resolves relative paths against this base.
        _server.OutputDataReceived += (_, e) => { if (e.Data?.Split("Now listening on: ") is [_, var url]) ready.TrySetResult(url.Trim() + "/"); };
        _server.Start();
        _server.BeginOutputReadLine();
        if (!ready.Task.Wait(TimeSpan.FromMinutes(1))) throw new TimeoutException("The storefront stand-in didn't start.");
        Environment.SetEnvironmentVariable("UNBOXED_API", ready.Task.Result);
    }

    public void Dispose()
    {
        // Kill(true) also ends the server that dotnet run started as a child.
        _server.Kill(true);
        Directory.Delete(_home, true);
    }
}

[CollectionDefinition("store")]
public class Store : ICollectionFixture<Storefront>;
