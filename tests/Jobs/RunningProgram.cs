using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Jalrivan.Tests.Jobs;

/// <summary>
/// A program of this solution started as its README says: its built dll run by dotnet from its
/// project folder, on a free 127.0.0.1 port, with HOME in a fresh temporary folder.
/// </summary>
internal sealed class RunningProgram : IDisposable
{
    private readonly Process process;

    private RunningProgram(string project, string dll, Func<int, string> arguments, string home, string readyPath, IDictionary<string, string> environment = null, int port = 0)
    {
        Port = port == 0 ? FreePort() : port;
        Home = home ?? Directory.CreateTempSubdirectory("jalrivan-home").FullName;
        var folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", project));
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        var build = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        start.ArgumentList.Add(Path.Combine(folder, "bin", build.Parent!.Name, build.Name, dll));
        foreach (var argument in arguments(Port).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            start.ArgumentList.Add(argument);
        }

        start.Environment["HOME"] = Home;
        start.Environment.Remove("JALRIVAN_PARAMS");
        foreach (var variable in environment ?? new Dictionary<string, string>())
        {
            start.Environment[variable.Key] = variable.Value;
        }

        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (Output) Output.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (Output) Output.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromSeconds(100) };
        WaitUntil(() => Client.GetAsync(readyPath).Result.IsSuccessStatusCode, TimeSpan.FromSeconds(90), "start");
    }

    public int Port { get; }
    public string Home { get; }
    public HttpClient Client { get; }
    public List<string> Output { get; } = new();
    public bool HasExited => process.HasExited;

    /// <summary>
    /// The program, as the tray app starts it, talking to the cloud service at serviceUrl.
    /// </summary>
    public static RunningProgram Jalrivan(string serviceUrl, string home = null, string extra = "", IDictionary<string, string> environment = null) =>
        new("Web", "Web.dll", port => $"--port {port} --in-test-mode --service-base-url {serviceUrl} {extra}", home, "api/app/GetAppStatus", environment);

    /// <summary>
    /// The stand-ins of the outside servers (stubs/StandIns), the cloud service among them, on port
    /// where one is given.
    /// </summary>
    public static RunningProgram StandIns(int port = 0) =>
        new(Path.Combine("stubs", "StandIns"), "StandIns.dll", p => $"--urls http://127.0.0.1:{p}", null, "", port: port);

    /// <summary>
    /// Posts fields to action as a browser posts the form of page: with the page's antiforgery token.
    /// </summary>
    public async Task<HttpResponseMessage> PostForm(string page, string action, IEnumerable<KeyValuePair<string, string>> fields)
    {
        var token = System.Text.RegularExpressions.Regex.Match(await Client.GetStringAsync(page), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await Client.PostAsync(action, new FormUrlEncodedContent(fields.Append(KeyValuePair.Create("__RequestVerificationToken", token))));
    }

    /// <summary>
    /// Waits for a printed line that matches pattern and returns the first group of the last such line.
    /// </summary>
    public string WaitForOutput(string pattern)
    {
        string found = null;
        WaitUntil(() =>
        {
            lock (Output)
            {
                found = Output.Select(line => System.Text.RegularExpressions.Regex.Match(line ?? "", pattern)).LastOrDefault(m => m.Success)?.Groups[1].Value;
            }

            return found != null;
        }, TimeSpan.FromSeconds(10), pattern);
        return found;
    }

    public static void WaitUntil(Func<bool> condition, TimeSpan timeout, string what)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                if (condition())
                {
                    return;
                }
            }
            catch (Exception) when (DateTime.UtcNow < until)
            {
            }

            if (DateTime.UtcNow > until)
            {
                throw new TimeoutException("Timed out waiting for " + what);
            }

            Thread.Sleep(200);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }
}

/// <summary>
/// The stand-ins started once for a class of job tests.
/// </summary>
public sealed class StandInsFixture : IDisposable
{
    internal RunningProgram StandIns { get; } = RunningProgram.StandIns();

    public void Dispose() => StandIns.Dispose();
}
