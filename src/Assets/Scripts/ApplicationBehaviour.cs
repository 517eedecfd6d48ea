/*
 * Sets up the application singleton at startup: it picks the editor and API base addresses by the
 * dev flag, registers a custom link protocol once per variant, and works out the paths to the
 * external client and installer from the build folder. Start reads an event hash from a "--url"
 * command-line argument and then opens authorization. The authorization panels call
 * OnAuthorizationSucces to reach the main menu. LoadExhibition starts the external client with the
 * cloud token and exhibition id, waits for it to exit, then reloads user settings.
 */
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class ApplicationBehaviour : Singleton<ApplicationBehaviour>
{
    /// <summary>
    /// Set by the authorization panels: false for login with a password, true for guest entry.
    /// </summary>
    public static bool EnterAsGuest = false;
    /// <summary>
    /// These are defaults only; Awake replaces both addresses according to _isDevVersion.
    /// </summary>
    public static string EDITOR_LINK = "http://edit.showroom.example";
    public static string CLOUD_API_LINK = "https://edit.showroom.example/api/";

    [Header("DEV")]
    [SerializeField] private bool _isDevVersion = false;

    [Header("MODULES")]
    [SerializeField] private UIController _ui = null;
    [SerializeField] private LanrolinCloudProvider _cloudProvider = null;

    private string _lanrolinClientPath = string.Empty;
    private string _lanrolinInstallerPath = string.Empty;

    public string EventHash { get; private set; } = string.Empty;
    public LanrolinCloudProvider CloudProvider => _cloudProvider;
    public UIController UI => _ui;
    public DirectoryInfo CurrentDirectory { get; private set; }

    protected override void Awake()
    {
        Application.targetFrameRate = 60;
        base.Awake();

        //registering of default Streaming assets path
        CurrentDirectory = new DirectoryInfo(Application.streamingAssetsPath).Parent.Parent;

        if (_isDevVersion)
        {
            EDITOR_LINK = "https://develop.showroom.example";
            CLOUD_API_LINK = "https://develop.showroom.example/api/";

            // The key is stored right after the registrator is started, so registration runs only
            // on the first launch of each variant. Dev and release use separate keys, so each
            // registers its own protocol name.
            if (!PlayerPrefs.HasKey("link_protocol_active_dev"))
            {
                RegisterForOpenLanrolinProtocol();
                PlayerPrefs.SetInt("link_protocol_active_dev", 1);
                PlayerPrefs.Save();
            }
        }
        else
        {
            EDITOR_LINK = "https://virtual.showroom.example";
            CLOUD_API_LINK = "https://virtual.showroom.example/api/";

            if (!PlayerPrefs.HasKey("link_protocol_active"))
            {
                RegisterForOpenLanrolinProtocol();
                PlayerPrefs.SetInt("link_protocol_active", 1);
                PlayerPrefs.Save();
            }
        }

        // CurrentDirectory is two levels above StreamingAssets, which is the folder holding the
        // player executable in a standalone build. Its parent is where the client folder and the
        // installer are expected.
        _lanrolinClientPath = Path.Combine(CurrentDirectory.Parent.FullName, "VirtualDemocenterClient", "VirtualDemocenterClient.exe");
        _lanrolinInstallerPath = Path.Combine(CurrentDirectory.Parent.FullName, "VirtualDemocenter.exe");

        UserSettings.ApplyLoadedSettings();
    }

    private void Start()
    {
        string[] commandLineArgs = System.Environment.GetCommandLineArgs();
        for (int i = 0; i < commandLineArgs.Length; i++)
        {
            // Only the first argument that starts with --url is used, which matches the --url=%1
            // form registered in RegisterForOpenLanrolinProtocol.
            if (commandLineArgs[i].StartsWith("--url"))
            {
                ConfigureForLaunchEventByHash(commandLineArgs[i]);
                break;
            }
        }

        // Authorization opens whether or not a hash was found.
        _ui.OpenAuthorization();
    }

    private void ConfigureForLaunchEventByHash(string arg)
    {
        int lastIndexEqualSign = arg.LastIndexOf('=');

        EventHash = arg.Substring(lastIndexEqualSign + 1);
    }

    private void RegisterForOpenLanrolinProtocol()
    {
        string programPath = Path.Combine(CurrentDirectory.FullName, Application.productName + ".exe");
        string setActiveProtocolArg = _isDevVersion ? "virtualdemocenterdev" : "virtualdemocenter";
        // Builds the quoted executable path followed by --url=%1; when a link with the protocol is
        // opened, %1 is replaced by that link.
        string protocolArg = $"\"\\\"{programPath}\\\" \"--url=%1\"\"";

        Process.Start(
            Path.Combine(Application.streamingAssetsPath, "Tools", "LanrolinProtocolRegistrator.exe"),
            setActiveProtocolArg + " " + protocolArg);
    }

    public void OnAuthorizationSucces()
    {
        // The main menu receives true on the first launch or when the profile has no avatar data.
        _ui.OpenMainMenu(UserSettings.IsFirstLaunch || string.IsNullOrEmpty(CloudProvider.LocalUserProfile.avatar_data));
    }

    public void OnCreateYourSpaceClick(bool value)
    {
        Application.OpenURL(EDITOR_LINK);
    }

    public void OnFaqClick(bool value)
    {
        Application.OpenURL("https://support.showroom.example/faq");
    }

    public void OnSupportClick(bool value)
    {
        Application.OpenURL("https://t.me/showroom_community");
    }

    public async void LoadExhibition(ExhibitionData selectedInfo)
    {
        UI.SetActiveAwaiterWindow(true);
        // The short delay lets the awaiter window appear before WaitForExit holds this thread
        // until the client closes.
        await Task.Delay(100);

        // Clearing the hash here means a hash from the launch arguments is used at most until the
        // first exhibition load.
        EventHash = string.Empty;

        Process hostProcess = Process.Start(_lanrolinClientPath, $"-token {_cloudProvider.Token} -exhibitionID {selectedInfo.Id}");
        hostProcess.WaitForExit();

        UserSettings.LoadSettings(true);
        UI.SetActiveAwaiterWindow(false);
    }
}
