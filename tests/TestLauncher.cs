/*
 * Sets up one launcher run for a test and puts the process back afterwards. The constructor writes
 * shell scripts under the host programs' names, each appending its arguments to a .log beside
 * itself, and starts CloudApi on a free loopback port behind an optional broken-reply middleware.
 * It then moves the current directory into the install's Launcher folder, captures the console and
 * the Unity log, and starts the player loop. The helpers feed the Scene text lines, run frames
 * until a condition holds and read back what the scripts recorded. Tests run one at a time because
 * they share the console, the current directory and static state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The launcher as the example builds it, in a temporary install folder whose host programs record their
/// arguments, against the API stand-in on a free loopback port.</summary>
public sealed class TestLauncher : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("launcher").FullName;
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();
    /// <summary>
    /// Put back by Dispose, together with the console writer and directory saved beside it.
    /// </summary>
    private readonly SynchronizationContext _previousContext = SynchronizationContext.Current;
    private readonly TextWriter _previousOut = Console.Out;
    private readonly StringWriter _printed = new StringWriter();
    private readonly Action<string, string, LogType> _log;

    /// <summary>
    /// Port 0 lets the system pick a free port; ApiLink reads the real one from Api.Urls once the
    /// server has started.
    /// </summary>
    public readonly WebApplication Api = CloudApi.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
    public readonly StringBuilder Logged = new StringBuilder();
    public Scene Scene;
    /// <summary>The API call (path end) answered with a page that isn't JSON, as a proxy in the way would.</summary>
    public string Broken;

    public TestLauncher()
    {
        foreach (string program in new[] { "Launcher/Launcher_Data/StreamingAssets/Tools/LanrolinProtocolRegistrator", "VirtualDemocenterClient/VirtualDemocenterClient" })
        {
            string path = Path.Combine(_folder, program + ".exe");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // $0.log is the script's own path plus .log, so each program records one line per run
            // in its own file, which Ran finds by that name.
            File.WriteAllText(path, "#!/bin/sh\necho \"$@\" >> \"$0.log\"\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // Added before StartAsync, so it runs ahead of the mapped endpoints: a path ending in
        // Broken gets an HTML body, and every other request passes on.
        Api.Use((context, next) => Broken != null && context.Request.Path.Value.EndsWith(Broken) ? context.Response.WriteAsync("<html>Bad Gateway</html>") : next());
        Api.StartAsync().Wait();
        // The launcher runs from the Launcher folder under the temporary folder, beside
        // Launcher_Data.
        Directory.SetCurrentDirectory(Path.Combine(_folder, "Launcher"));
        Console.SetOut(_printed);
        Application.logMessageReceived += _log = (message, stackTrace, type) => Logged.AppendLine(message);
        Restart();
    }

    public string ApiLink => Api.Urls.First() + "/api/";
    public string Printed => _printed.ToString();

    public string Ran(string program)
    {
        string log = Directory.GetFiles(_folder, program + ".exe.log", SearchOption.AllDirectories).FirstOrDefault();
        // Empty when the program never ran, since its log file is created by the first run.
        return log == null ? string.Empty : File.ReadAllText(log);
    }

    public void Restart()
    {
        // Builds a new Scene on the same folder and server, so saved preferences and registered
        // users survive a restart.
        PlayerLoop.Start("Launcher");
        Scene = new Scene(ApiLink);
        PlayerLoop.RunFrame();
    }

    public void Do(params string[] lines)
    {
        foreach (string line in lines) Scene.Execute(line);
        // Runs one frame after all the lines, not one per line.
        PlayerLoop.RunFrame();
    }

    public T Control<T>(string path) => (T)Scene.Field(path);

    /// <summary>
    /// When RunUntil gives false, the failure message is the current scene description.
    /// </summary>
    public void Until(Func<bool> condition) => Assert.True(PlayerLoop.RunUntil(condition), Scene.Describe());

    public void UntilShown(string text) => Until(() => Scene.Describe().Contains(text));

    public T Await<T>(Task<T> task)
    {
        Until(() => task.IsCompleted);
        return task.Result;
    }

    public void Register(string email, string password = "password1")
    {
        Do("AuthorizationPanel.OnRegisterClick", $"RegistrationPanel._loginInput = {email}", $"RegistrationPanel._passwordInput = {password}",
            "RegistrationPanel._firstNameInput = Ann", "RegistrationPanel.OnSubmitClick");
        // Returns as soon as the awaiter is off, which is at once when validation stopped the
        // submit before any request was made.
        UntilShown("awaiter: off");
    }

    public void SignIn(string email, string password = "password1", bool remember = false)
    {
        Do($"AuthorizationPanel._loginInput = {email}", $"AuthorizationPanel._passwordInput = {password}",
            $"AuthorizationPanel._rememberToogle = {remember}", "AuthorizationPanel.OnSubmitClick");
        // Returns at once, like Register, when the submit never turned the awaiter on.
        UntilShown("awaiter: off");
    }

    public void Dispose()
    {
        Application.logMessageReceived -= _log;
        Console.SetOut(_previousOut);
        SynchronizationContext.SetSynchronizationContext(_previousContext);
        // The directory is restored before the folder is deleted, so the process is not left
        // inside a removed path.
        Directory.SetCurrentDirectory(_previousDirectory);
        Api.StopAsync().Wait();
        Directory.Delete(_folder, true);
    }
}
