// The example plays Unity's part for the launcher's scripts: Scene builds the scene and carries out typed lines
// for the user's clicks and input; Main runs the frames (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds each script under its type name in _scripts; Provide, Field and Execute resolve names
/// through that map, so a second script with the same type name would replace the first.
/// </summary>
public class Scene
{
    // One GameObject for each array, holding those scripts; the first are active from the start.
    private static readonly Type[][] GameObjects =
    {
        new[] { typeof(ApplicationBehaviour) }, new[] { typeof(UIController) }, new[] { typeof(LanrolinCloudProvider) },
        new[] { typeof(AuthorizationPanel) }, new[] { typeof(RegistrationPanel) }, new[] { typeof(AuthorizeAsGuestPanel) },
        new[] { typeof(SettingsWindow) }, new[] { typeof(Reporter), typeof(ReporterShower) },
        new[] { typeof(SelectAvatarPageBehaviour) }, new[] { typeof(Avatar3DSceneBehaviour) }, new[] { typeof(AllertWindow) },
    };
    /// <summary>
    /// Arrays 0 to 7, ApplicationBehaviour through the Reporter pair, are activated in the
    /// constructor; SelectAvatarPageBehaviour and later ones stay inactive.
    /// </summary>
    private const int HiddenFromIndex = 8;
    /// <summary>
    /// Serialized fields with these names get an active GameObject; every other injected GameObject
    /// starts inactive.
    /// </summary>
    private static readonly string[] ShownAtStart = { "_createCustomAvatarButton", "_commonTab" };
    /// <summary>
    /// Paths for Shown: a slash joins parent and child, all of which must be shown; "Type._field"
    /// names a GameObject field, a bare name a script's own object.
    /// </summary>
    private static readonly string[] Windows =
    {
        "AuthorizationPanel", "AuthorizationPanel/RegistrationPanel", "AuthorizationPanel/AuthorizeAsGuestPanel",
        "UIController._mainMenuWindow", "UIController._mainMenuWindow/SelectAvatarPageBehaviour",
    };
    public static readonly string[] Languages = { "English", "Russian", "German" };
    public static readonly string[] Avatars = { "https://avatars.example/preset-1.glb", "https://avatars.example/preset-2.glb", "https://avatars.example/preset-3.glb" };

    private readonly Dictionary<string, MonoBehaviour> _scripts = new Dictionary<string, MonoBehaviour>();

    /// <summary>Builds the scene and wakes it; then points the cloud API at the given address.</summary>
    public Scene(string cloudApiLink)
    {
        // Every object is created inactive, so the stub's AddComponent wakes no script before its
        // serialized fields are filled below.
        foreach (Type[] scripts in GameObjects)
        {
            GameObject gameObject = new GameObject(scripts[0].Name);
            gameObject.SetActive(false);
            foreach (Type type in scripts) _scripts[type.Name] = (MonoBehaviour)gameObject.AddComponent(type);
        }
        foreach (MonoBehaviour script in _scripts.Values)
        {
            // Only non-public instance fields marked SerializeField are filled; private fields
            // declared in a base class are not returned by GetFields and keep their values.
            foreach (FieldInfo field in script.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.IsDefined(typeof(SerializeField))))
            {
                field.SetValue(script, Provide(script, field));
            }
        }
        ((TMP_Dropdown)Field("SettingsWindow._languageDropdown")).AddOptions(Languages.ToList());
        GameObjects.Take(HiddenFromIndex).ToList().ForEach(scripts => _scripts[scripts[0].Name].gameObject.SetActive(true));
        ApplicationBehaviour.CLOUD_API_LINK = cloudApiLink;
    }

    private object Provide(MonoBehaviour script, FieldInfo field)
    {
        Type type = field.FieldType;
        // Types are matched by name, so a field typed as a scene script gets the one shared
        // instance.
        if (_scripts.TryGetValue(type.Name, out MonoBehaviour shared)) return shared;
        if (type == typeof(List<AvatarMetadataHolder>))
        {
            return Avatars.Select(url =>
            {
                AvatarMetadataHolder avatar = new GameObject("Avatar").AddComponent<AvatarMetadataHolder>();
                avatar.URL = url;
                return avatar;
            }).ToList();
        }
        if (type == typeof(CanvasGroup))
        {
            CanvasGroup canvasGroup = script.gameObject.AddComponent<CanvasGroup>();
            canvasGroup.SetActive(false);
            return canvasGroup;
        }
        // Other non-component fields are written back with their current value, such as an
        // initializer's.
        if (type != typeof(GameObject) && !type.IsSubclassOf(typeof(Component))) return field.GetValue(script);
        GameObject gameObject = new GameObject(field.Name);
        // E.g. a field named _commonTab gets an active object named _commonTab; any other name
        // starts hidden.
        gameObject.SetActive(ShownAtStart.Contains(field.Name));
        return type == typeof(GameObject) ? gameObject : gameObject.AddComponent(type);
    }

    /// <summary>What a field of a scene's script holds, named as "Type._field".</summary>
    public object Field(string path)
    {
        string[] names = path.Split('.');
        MonoBehaviour script = _scripts[names[0]];
        return script.GetType().GetField(names[1], BindingFlags.Instance | BindingFlags.NonPublic).GetValue(script);
    }

    /// <summary>
    /// A dotted path must name a field of type GameObject, since its value is cast to one.
    /// </summary>
    private GameObject Object(string path) => path.Contains('.') ? (GameObject)Field(path) : _scripts[path].gameObject;

    /// <summary>
    /// E.g. "AuthorizationPanel/RegistrationPanel" is shown only when both objects are active and
    /// neither has a CanvasGroup with alpha at or below 0.
    /// </summary>
    private bool Shown(string path) => path.Split('/').Select(Object).All(o => o.activeSelf && (o.GetComponent<CanvasGroup>()?.alpha ?? 1f) > 0f);

    /// <summary>The windows shown, whether the awaiter is shown, and the alert's text.</summary>
    public string Describe()
    {
        // Prints the last segment's object name: a script's type name or a field name such as
        // _mainMenuWindow.
        IEnumerable<string> windows = Windows.Where(Shown).Select(path => Object(path.Split('/').Last()).name);
        string alert = Shown("AllertWindow") ? ((TMP_Text)Field("AllertWindow._messageText")).text.Replace('\n', ' ') : string.Empty;
        return $"windows: {string.Join(" ", windows)} | awaiter: {(Shown("UIController._awaiterWindow") ? "on" : "off")} | alert: {alert}";
    }

    /// <summary>"Type.Method [argument]" calls a handler; "Type._field = value" sets a control; "keys K1 K2" holds keys.</summary>
    public void Execute(string line)
    {
        // At most two parts: words[1] keeps the rest of the line, spaces included.
        string[] words = line.Trim().Split(' ', 2);
        if (words[0] == "keys")
        {
            Input.Hold(words[1].Split(' ').Select(Enum.Parse<KeyCode>).ToArray());
            return;
        }
        // Checked before the method form, since an assignment line also splits at its first space.
        string[] assignment = line.Trim().Split(" = ", 2);
        if (assignment.Length == 2)
        {
            Set(Field(assignment[0]), assignment[1]);
            return;
        }
        string[] names = words[0].Split('.');
        MonoBehaviour script = _scripts[names[0]];
        MethodInfo method = script.GetType().GetMethod(names[1]);
        // Every parameter, optional ones included, is converted from the same argument text with
        // the invariant culture; a parameterless handler may be called with no argument.
        method.Invoke(script, method.GetParameters().Select(p => Convert.ChangeType(words[1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
    }

    private static void Set(object control, string value)
    {
        switch (control)
        {
            case TMP_InputField input: input.text = value; break;
            case Toggle toggle: toggle.isOn = bool.Parse(value); break;
            case Slider slider: slider.value = float.Parse(value, CultureInfo.InvariantCulture); break;
            // E.g. setting SettingsWindow._languageDropdown to 1 selects Russian, the second of
            // Languages.
            case TMP_Dropdown dropdown: dropdown.value = int.Parse(value); break;
        }
    }

    public static void Main(string[] args)
    {
        string cloudApiLink = args.FirstOrDefault(a => a.StartsWith("--api="))?.Substring("--api=".Length) ?? "http://127.0.0.1:5080/api/";
        // Must come before the scene: it clears the behaviour list and sets the context and the
        // product name that the data paths depend on.
        PlayerLoop.Start("Launcher");
        Scene scene = new Scene(cloudApiLink);

        bool quit = false;
        // The reader thread never touches the scene: each line is posted and runs on the main
        // thread at the start of a frame.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // A copy per iteration, since line is declared outside the loop and the lambda
                // would otherwise see later reads.
                string typed = line;
                PlayerLoop.Context.Post(state => scene.Execute(typed), null);
            }
            // Posted last, so lines queued before it run first.
            PlayerLoop.Context.Post(state => quit = true, null);
        }) { IsBackground = true }.Start();

        string shown = null;
        while (!quit)
        {
            PlayerLoop.RunFrame();
            string now = scene.Describe();
            if (now != shown) Console.WriteLine(shown = now);
        }
    }
}
