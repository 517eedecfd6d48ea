/*
 * Drives the launcher end to end through TestLauncher: each test gets a new launcher with its own
 * in-memory CloudApi server and temporary install folder, feeds it UI actions as text lines, and
 * checks the scene's one-line description, the captured console, the Unity log and the argument
 * logs that the host-program scripts write. Scene.Describe gives text of the form "windows: … |
 * awaiter: … | alert: …", which the two constants match. Restart keeps the folder and the server,
 * so saved preferences and registered users carry over. One test runs Example.dll as a separate
 * process, and the last drives the awaiting helpers with a TaskCompletionSource.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Numba.Awaiting.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// The sign-in view with an empty alert, compared whole, so any alert or extra window makes the
    /// assertion fail.
    /// </summary>
    private const string SignInShown = "windows: AuthorizationPanel | awaiter: off | alert: ";
    /// <summary>
    /// Used only as a prefix or substring, so whatever alert follows it is not checked.
    /// </summary>
    private const string AvatarPageLoaded = "windows: _mainMenuWindow SelectAvatarPageBehaviour | awaiter: off";

    [Fact]
    public void FirstLaunchRegistersTheProtocolOnceAndOpensSignIn()
    {
        using TestLauncher launcher = new TestLauncher();
        Assert.Equal(SignInShown, launcher.Scene.Describe());
        // Runs frames until the registrator's recorded arguments mention Launcher.exe, failing
        // with the scene description if they never do.
        launcher.Until(() => launcher.Ran("LanrolinProtocolRegistrator").Contains("Launcher.exe"));

        launcher.Restart();
        // The condition never holds, so this just runs frames for half a second, which gives a
        // second registration time to appear if one were started.
        PlayerLoop.RunUntil(() => false, 0.5);
        Assert.StartsWith("virtualdemocenter ", launcher.Ran("LanrolinProtocolRegistrator"));
        // A single non-empty line in the log means the restart did not register the protocol
        // again.
        Assert.Single(launcher.Ran("LanrolinProtocolRegistrator").Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void SignInOpensTheMainMenuAndTheRememberToggleKeepsOrClearsTheLogin()
    {
        using TestLauncher launcher = new TestLauncher();
        launcher.Register("ann@example.org");
        launcher.SignIn("ann@example.org", remember: true);
        Assert.StartsWith(AvatarPageLoaded, launcher.Scene.Describe());
        // The remembered login is kept in PlayerPrefs.json, and the password must not appear
        // there.
        Assert.DoesNotContain("password1", File.ReadAllText(Path.Combine(Application.persistentDataPath, "PlayerPrefs.json")));
        // CloudApi seeds ids 1, 2 and 3 with exhibitionType 2, 0 and 1, so the expected order 2,
        // 3, 1 is those ids sorted by type, ascending.
        Assert.Equal(new[] { 2, 3, 1 }, ApplicationBehaviour.Instance.CloudProvider.AvaliableExhibitions.Select(e => e.Id));

        launcher.Restart();
        // After a restart with remember on, the login field is refilled and the toggle stays on.
        // Signing in with it off then clears the login, which shows after the next restart.
        Assert.Equal("ann@example.org", launcher.Control<TMP_InputField>("AuthorizationPanel._loginInput").text);
        Assert.True(launcher.Control<Toggle>("AuthorizationPanel._rememberToogle").isOn);
        launcher.SignIn("ann@example.org", remember: false);
        launcher.Restart();
        Assert.Equal(string.Empty, launcher.Control<TMP_InputField>("AuthorizationPanel._loginInput").text);
    }

    [Fact]
    public void SignInNeedsBothFieldsAndARefusalShowsTheServersMessage()
    {
        using TestLauncher launcher = new TestLauncher();
        // Submitting with only a login filled in leaves the view exactly as it was, with no alert.
        launcher.Do("AuthorizationPanel._loginInput = ann@example.org", "AuthorizationPanel.OnSubmitClick");
        Assert.Equal(SignInShown, launcher.Scene.Describe());

        launcher.SignIn("ann@example.org", "wrong");
        Assert.EndsWith("Error: Wrong e-mail or password", launcher.Scene.Describe());

        launcher.Register("ann@example.org");
        // Broken makes the API answer the named call with an HTML page, so each call in the
        // sign-in chain fails in turn, and every one shows the same generic alert.
        foreach (string call in new[] { "fetchtoken/", "profile/", "exhibitions/" })
        {
            launcher.Broken = call;
            launcher.SignIn("ann@example.org");
            Assert.EndsWith("Error: No responce from the server", launcher.Scene.Describe());
        }
    }

    [Fact]
    public void RegistrationIsValidatedThenSentAndARefusalShowsTheServersMessage()
    {
        using TestLauncher launcher = new TestLauncher();
        // With a seven-character password the registration panel stays open without an alert. The
        // later registration of the same address succeeds, which shows nothing was stored.
        launcher.Register("bob@example.org", "seven77");
        Assert.Equal("windows: AuthorizationPanel RegistrationPanel | awaiter: off | alert: ", launcher.Scene.Describe());
        // Cancelling and reopening the panel clears the password field.
        launcher.Do("RegistrationPanel.OnCancelClick", "AuthorizationPanel.OnRegisterClick");
        Assert.Equal(string.Empty, launcher.Control<TMP_InputField>("RegistrationPanel._passwordInput").text);

        launcher.Register("bob@example.org", "eight888");
        Assert.Equal(SignInShown, launcher.Scene.Describe());
        // Registering the same e-mail again shows CloudApi's refusal text, and the registration
        // panel stays open.
        launcher.Register("bob@example.org", "eight888");
        Assert.EndsWith("RegistrationPanel | awaiter: off | alert: This e-mail is already registered", launcher.Scene.Describe());
    }

    [Fact]
    public void GuestNeedsAFirstNameAndGetsNoCustomAvatarButton()
    {
        using TestLauncher launcher = new TestLauncher();
        // Submitting the guest form with no first name keeps it open without an alert.
        launcher.Do("AuthorizationPanel.OnEnterAsGuestClick", "AuthorizeAsGuestPanel.OnSubmitClick");
        Assert.Equal("windows: AuthorizationPanel AuthorizeAsGuestPanel | awaiter: off | alert: ", launcher.Scene.Describe());

        launcher.Do("AuthorizeAsGuestPanel._firstNameInput = Guest", "AuthorizeAsGuestPanel.OnSubmitClick");
        launcher.UntilShown(AvatarPageLoaded);
        Assert.False(launcher.Control<GameObject>("SelectAvatarPageBehaviour._createCustomAvatarButton").activeSelf);
    }

    [Fact]
    public void MainMenuLinksOpenTheirPages()
    {
        using TestLauncher launcher = new TestLauncher();
        // Each handler is passed true, as a toggle's new value would be, and each opened link
        // appears in the captured console as an OpenURL line.
        launcher.Do("ApplicationBehaviour.OnCreateYourSpaceClick true", "ApplicationBehaviour.OnFaqClick true", "ApplicationBehaviour.OnSupportClick true");
        Assert.EndsWith("OpenURL https://virtual.showroom.example\nOpenURL https://support.showroom.example/faq\nOpenURL https://t.me/showroom_community\n", launcher.Printed);
    }

    [Fact]
    public void ChosenAvatarIsKeptAndACustomOneIsLoadedOnRefresh()
    {
        using TestLauncher launcher = new TestLauncher();
        launcher.Register("ann@example.org");
        launcher.SignIn("ann@example.org");
        Assert.StartsWith(AvatarPageLoaded, launcher.Scene.Describe());
        // Activating the page again leaves it loaded.
        launcher.Do("SelectAvatarPageBehaviour.Activate");
        Assert.StartsWith(AvatarPageLoaded, launcher.Scene.Describe());
        // Choosing an avatar closes the avatar page, leaving only the main menu window.
        launcher.Do("SelectAvatarPageBehaviour.OnAvatarChanged " + Scene.Avatars[1]);
        Assert.StartsWith("windows: _mainMenuWindow |", launcher.Scene.Describe());

        // After a restart the chosen avatar is remembered, so signing in no longer opens the
        // avatar page.
        launcher.Restart();
        launcher.SignIn("ann@example.org");
        Assert.StartsWith("windows: _mainMenuWindow |", launcher.Scene.Describe());
        launcher.Do("SelectAvatarPageBehaviour.Activate");
        launcher.UntilShown(AvatarPageLoaded);
        // The last log line shows the avatar scene opened on the remembered avatar.
        Assert.EndsWith("Avatar scene on " + Scene.Avatars[1] + "\n", launcher.Logged.ToString());

        launcher.Do("SelectAvatarPageBehaviour.OnCreateCustomAvatar");
        Assert.EndsWith("OpenURL https://virtual.showroom.example/profile/avatar/\n", launcher.Printed);
        Assert.True(launcher.Control<GameObject>("SelectAvatarPageBehaviour._refreshButton").activeSelf);
        // Acts as the avatar editor: it posts the new avatar URL to updateavatar/ in compressed
        // form. The token goes in the query string, because CloudApi's Field falls back to the
        // query when the form lacks a name.
        string custom = "https://editor.example/avatars/ann.glb";
        using (HttpClient editor = new HttpClient())
        {
            FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<string, string> { ["data"] = StringCompressor.CompressString(custom) });
            editor.PostAsync(launcher.ApiLink + "updateavatar/?access-token=" + ApplicationBehaviour.Instance.CloudProvider.Token, form).Wait();
        }
        launcher.Do("SelectAvatarPageBehaviour.OnRefreshButtonClick");
        // Refresh reloads the profile, so the avatar scene opens on the new URL and the refresh
        // button hides again.
        launcher.Until(() => launcher.Logged.ToString().EndsWith("Avatar scene on " + custom + "\n") && launcher.Scene.Describe().StartsWith(AvatarPageLoaded));
        Assert.False(launcher.Control<GameObject>("SelectAvatarPageBehaviour._refreshButton").activeSelf);
    }

    [Fact]
    public void SettingsChangesAreSavedAndAppliedAfterARestart()
    {
        using TestLauncher launcher = new TestLauncher();
        string[] controls = { "_languageDropdown", "_enviromentSoundVolumeSlider", "_graphicQualityDropdown", "_mouseHorizontalSensivitySlider", "_mouseVerticalSensivitySlider" };
        // Reads the controls in order, a dropdown as its selected option's text and a slider as
        // its value in invariant culture, which gives for example "English 1 High 1 1".
        string Shown() => string.Join(" ", controls.Select(name => launcher.Scene.Field("SettingsWindow." + name)).Select(control =>
            control is TMP_Dropdown dropdown ? dropdown.options[dropdown.value].text : ((Slider)control).value.ToString(CultureInfo.InvariantCulture)));
        launcher.Do("SettingsWindow.LoadSettings");
        Assert.Equal("English 1 High 1 1", Shown());

        // Sets language index 2, volume 0.25, quality index 1 and sensitivities 2 and 3. After a
        // restart, quality level 1 is already applied before the window loads, and the controls
        // read "German 0.25 Low 2 3".
        launcher.Do(controls.Zip(new[] { "2", "0.25", "1", "2", "3" }, (name, value) => $"SettingsWindow.{name} = {value}").ToArray());
        launcher.Restart();
        Assert.Equal(1, QualitySettings.GetQualityLevel());
        launcher.Do("SettingsWindow.LoadSettings");
        Assert.Equal("German 0.25 Low 2 3", Shown());

        // The tab toggles show the audio tab and hide the common one.
        launcher.Do("SettingsWindow.OnAudioTabValueChanged true", "SettingsWindow.OnCommonTabValueChanged false");
        Assert.True(launcher.Control<GameObject>("SettingsWindow._audioTab").activeSelf);
        Assert.False(launcher.Control<GameObject>("SettingsWindow._commonTab").activeSelf);
    }

    [Fact]
    public void LinkOpensItsExhibitionInTheClientAndAnUnknownOneShowsTheAlert()
    {
        using TestLauncher launcher = new TestLauncher();
        // Two runs: the known hash d4e5f6, which is exhibition 2 in CloudApi, should turn the
        // awaiter on and then off, while an unknown hash should end in the alert.
        foreach ((string hash, string[] shown) in new[] { ("d4e5f6", new[] { "awaiter: on", "awaiter: off" }), ("unknown", new[] { "alert: Wrong exhibition link" }) })
        {
            // Runs Example.dll as its own process, with the API address and a protocol URL
            // carrying the hash as arguments, and talks to it through redirected standard input
            // and output.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add("--api=" + launcher.ApiLink);
            start.ArgumentList.Add("--url=virtualdemocenter://open?hash=" + hash);
            using Process example = Process.Start(start);
            // Reads output line by line until one contains text. It fails with text as the message
            // if a line takes more than 20 seconds or the output ends.
            void WaitFor(string text)
            {
                Task<string> line;
                do
                {
                    line = example.StandardOutput.ReadLineAsync();
                    Assert.True(line.Wait(20000) && line.Result != null, text);
                } while (!line.Result.Contains(text));
            }
            // Three commands in one write, one per line, which sign in as a guest named Guest.
            example.StandardInput.WriteLine("AuthorizationPanel.OnEnterAsGuestClick\nAuthorizeAsGuestPanel._firstNameInput = Guest\nAuthorizeAsGuestPanel.OnSubmitClick");
            WaitFor(AvatarPageLoaded);
            example.StandardInput.WriteLine("SelectAvatarPageBehaviour.OnAvatarChanged " + Scene.Avatars[0]);
            // After an avatar is picked, the expected lines are awaited in order.
            Array.ForEach(shown, WaitFor);
            example.StandardInput.WriteLine("quit");
            Assert.True(example.WaitForExit(10000));
        }
        // Only the known hash reaches the client. It is recorded as one line holding a
        // 32-hex-digit token, the form CloudApi's SignIn issues with Guid "N", and exhibition id
        // 2.
        Assert.Matches("^-token [0-9a-f]{32} -exhibitionID 2\n$", launcher.Ran("VirtualDemocenterClient"));
    }

    [Fact]
    public void CtrlShiftLShowsTheLogOnce()
    {
        using TestLauncher launcher = new TestLauncher();
        UnityEngine.Debug.Log("kept line");
        // Ctrl+Shift without L does nothing. The two presses with L show the log, yet "Show log"
        // is logged only once.
        launcher.Do("keys LeftControl LeftShift");
        launcher.Do("keys LeftControl LeftShift L");
        launcher.Do("keys LeftControl LeftShift L");
        // Reporter prints each kept line with its log type in brackets.
        Assert.Contains("[Log] kept line\n", launcher.Printed);
        Assert.Single(Regex.Matches(launcher.Logged.ToString(), "Show log"));
    }

    [Fact]
    public void CloudCallsThatNoScreenStartsWork()
    {
        using TestLauncher launcher = new TestLauncher();
        launcher.Do("AuthorizationPanel.OnEnterAsGuestClick", "AuthorizeAsGuestPanel._firstNameInput = Guest", "AuthorizeAsGuestPanel.OnSubmitClick");
        launcher.UntilShown(AvatarPageLoaded);
        LanrolinCloudProvider cloud = ApplicationBehaviour.Instance.CloudProvider;

        // Joining by code returns exhibition 3 for HALL-THREE, while an unknown code gives a null
        // exhibition and CloudApi's message.
        Assert.Equal(3, launcher.Await(cloud.TryInviteToExhibitionByCode("HALL-THREE")).Item1.Id);
        Assert.Equal((null, "Wrong invite code"), launcher.Await(cloud.TryInviteToExhibitionByCode("HALL-NONE")));
        // The metric calls are not awaited; CloudApi's printed visit/ and leave/ lines show that
        // both arrived with the guest's first name.
        cloud.Metric_ExhibitionEnter(3);
        cloud.Metric_ExhibitionExit(3);
        launcher.Until(() => launcher.Printed.Contains("visit/ exhibition 3 by Guest") && launcher.Printed.Contains("leave/ exhibition 3 by Guest"));
        Assert.True(launcher.Await(cloud.TryGetExhibitions()));
        Assert.Equal(new[] { 2, 3, 1 }, cloud.AvaliableExhibitions.Select(e => e.Id));
        // HasSpeakerRole is false for role 0 and true for roles 1 to 3.
        Assert.Equal(new[] { false, true, true, true }, Enumerable.Range(0, 4).Select(role => new UserProfile { currentExhibitionAccessRole = role }.HasSpeakerRole));
    }

    [Fact]
    public void HttpsServerWithAnotherPublicKeyIsRefused()
    {
        using RSA key = RSA.Create(2048);
        // A new self-signed key, valid from a day ago until a day ahead, served by Kestrel over
        // https on a free loopback port.
        X509Certificate2 certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
        using WebApplication server = builder.Build();
        server.MapPost("/api/register/", () => "{\"status\":true}");
        server.StartAsync().Wait();
        using TestLauncher launcher = new TestLauncher();
        ApplicationBehaviour.CLOUD_API_LINK = server.Urls.First() + "/api/";

        // Registration against this server gives "Connection error" instead of the status true
        // that its only endpoint would answer.
        Assert.Equal((false, "Connection error"), launcher.Await(ApplicationBehaviour.Instance.CloudProvider.RegisterNewUser("ann@example.org", "password1", "Ann", "")));
    }

    [Fact]
    public void AwaitingHelpersResumeOnTheMainThreadAndLogLostErrors()
    {
        using TestLauncher launcher = new TestLauncher();
        TaskCompletionSource download = new TaskCompletionSource();
        bool keepWaiting = true;
        List<string> steps = new List<string>();
        // Records each resumption, noting when it ran off the main thread.
        void Step(string name) => steps.Add(name + (ContextHelper.IsMainThread ? string.Empty : " off the main thread"));
        IEnumerator TwoFrames()
        {
            yield return null;
            yield return null;
        }
        // Awaits one of each awaitable in turn: an AsyncOperation over a pending task, a custom
        // yield instruction, an AssetBundleRequest that awaits to itself, an IEnumerator, a Task
        // as a coroutine, a switch to a background thread, and WaitForUpdate.
        async Task Flow()
        {
            await new AsyncOperation(download.Task);
            Step("operation");
            await new WaitWhile(() => keepWaiting);
            Step("custom");
            AssetBundleRequest request = new AssetBundleRequest(Task.CompletedTask);
            Assert.Same(request, await request);
            await TwoFrames();
            await Task.Delay(10).AsCoroutine();
            await new WaitForBackgroundThread();
            Step("background");
            await new WaitForUpdate();
            Step("update");
        }

        Task flow = Flow();
        // While download is pending, nothing resumes, even after 0.2 seconds of frames.
        PlayerLoop.RunUntil(() => false, 0.2);
        Assert.Empty(steps);
        download.SetResult();
        launcher.Until(() => steps.Count == 1);
        // The WaitWhile holds the flow at its first step until keepWaiting is cleared.
        PlayerLoop.RunUntil(() => false, 0.2);
        Assert.Single(steps);
        keepWaiting = false;
        launcher.Until(() => flow.IsCompleted);
        flow.Wait();
        // Only the step after WaitForBackgroundThread runs off the main thread; WaitForUpdate
        // brings the flow back onto it.
        Assert.Equal(new[] { "operation", "custom", "background off the main thread", "update" }, steps);

        // A faulted task passed to CatchErrors has its exception logged within one frame.
        Task.FromException(new InvalidOperationException("lost task")).CatchErrors();
        PlayerLoop.RunFrame();
        Assert.Contains("lost task", launcher.Logged.ToString());
    }

    /// <summary>
    /// Keeps a coroutine waiting while the given function returns true, calling it each time
    /// keepWaiting is read.
    /// </summary>
    private class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _wait;

        public WaitWhile(Func<bool> wait)
        {
            _wait = wait;
        }

        public override bool keepWaiting => _wait();
    }
}
