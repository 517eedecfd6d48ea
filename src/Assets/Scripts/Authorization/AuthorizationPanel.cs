/*
 * Drives the login form. On start it restores a remembered login; on submit it checks both fields,
 * stores or clears the remember choice, and awaits the cloud provider's authorization. On success
 * it hands off to ApplicationBehaviour; on failure it shows the error message. The register, guest
 * and forgot-password buttons only open the sibling panels or the editor address.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AuthorizationPanel : MonoBehaviour
{
    [SerializeField] private TMP_InputField _loginInput = null;
    [SerializeField] private TMP_InputField _passwordInput = null;
    [SerializeField] private Toggle _rememberToogle = null;
    [SerializeField] private RegistrationPanel _registrationPanel = null;
    [SerializeField] private AuthorizeAsGuestPanel _authorizeAsGuestPanel = null;

    public void Start()
    {
        // LanrolinKeyB is removed on every start, whatever the remember setting.
        PlayerPrefs.DeleteKey("LanrolinKeyB");
        // The login is restored only when both the remember flag and the stored login exist; if
        // the login is missing, the toggle stays off.
        if (PlayerPrefs.HasKey("LanrolinRemember"))
        {
            if (PlayerPrefs.HasKey("LanrolinKeyA"))
                _loginInput.text = PlayerPrefs.GetString("LanrolinKeyA");
            else
                return;

            _rememberToogle.SetIsOnWithoutNotify(true);
        }
    }

    public void OnRegisterClick()
    {
        _registrationPanel.SetActive(true);
    }

    public void OnEnterAsGuestClick()
    {
        _authorizeAsGuestPanel.SetActive(true);
    }

    public void OnForgotPasswordClick()
    {
        Application.OpenURL(ApplicationBehaviour.EDITOR_LINK);
    }

    public async void OnSubmitClick()
    {
        // An empty login or password returns silently, without the awaiter window or an alert.
        if (string.IsNullOrEmpty(_loginInput.text) ||
            string.IsNullOrEmpty(_passwordInput.text))
        {
            return;
        }

        ApplicationBehaviour.EnterAsGuest = false;
        ApplicationBehaviour.Instance.UI.SetActiveAwaiterWindow(true);

        // Only the login is saved, under LanrolinKeyA. Unchecking the toggle removes the flag but
        // leaves the stored login, which Start then ignores.
        if (_rememberToogle.isOn)
        {
            PlayerPrefs.SetInt("LanrolinRemember", 1);

            PlayerPrefs.SetString("LanrolinKeyA", _loginInput.text);

            PlayerPrefs.Save();
        }
        else
        {
            PlayerPrefs.DeleteKey("LanrolinRemember");
            PlayerPrefs.Save();
        }

        (bool success, string message) = await ApplicationBehaviour.Instance.CloudProvider.TryAuthorization(_loginInput.text, _passwordInput.text);
        // The awaiter window is hidden before branching, so it closes on both success and failure.
        ApplicationBehaviour.Instance.UI.SetActiveAwaiterWindow(false);

        if (success)
        {
            ApplicationBehaviour.Instance.OnAuthorizationSucces();
        }
        else
        {
            ApplicationBehaviour.Instance.UI.Allert.ShowAllert("Authorization error. \n Please try again. \n Error: " + message, 0f);
        }
    }
}
