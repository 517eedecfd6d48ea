/*
 * Collects sign-up details and checks them locally, then submits them to the cloud provider while
 * a waiting overlay is shown. The panel closes on success or shows an alert with the returned
 * message.
 */
using UnityEngine;

public class RegistrationPanel : MonoBehaviour
{
    [SerializeField]
    private CanvasGroup _canvasGroup;
    [SerializeField]
    private TMPro.TMP_InputField _loginInput;
    [SerializeField]
    private TMPro.TMP_InputField _passwordInput;
    [SerializeField]
    private TMPro.TMP_InputField _firstNameInput;
    [SerializeField]
    private TMPro.TMP_InputField _lastNameInput;

    /// <summary>
    /// Clears every input on both show and hide, so a reopened panel starts blank.
    /// </summary>
    public void SetActive(bool value)
    {
        _loginInput.text = string.Empty;
        _passwordInput.text = string.Empty;
        _firstNameInput.text = string.Empty;
        _lastNameInput.text = string.Empty;

        _canvasGroup.SetActive(value);
    }

    public async void OnSubmitClick()
    {
        // Invalid input is dropped silently: login, password and first name are required, and the
        // password needs at least 8 characters; last name may be empty.
        if (string.IsNullOrEmpty(_loginInput.text) 
            || string.IsNullOrEmpty(_passwordInput.text)
            || string.IsNullOrEmpty(_firstNameInput.text)
            || _passwordInput.text.Length < 8)
        {
            return;
        }

        ApplicationBehaviour.Instance.UI.SetActiveAwaiterWindow(true);

        (bool, string) registrationResult = await ApplicationBehaviour.Instance.CloudProvider.
            RegisterNewUser(_loginInput.text, _passwordInput.text, _firstNameInput.text, _lastNameInput.text);

        ApplicationBehaviour.Instance.UI.SetActiveAwaiterWindow(false);

        // On failure the message is the server's, or "Connection error" when no usable response
        // came back.
        if (registrationResult.Item1)
        {
            SetActive(false);
        }
        else
        {
            ApplicationBehaviour.Instance.UI.Allert.ShowAllert(registrationResult.Item2);
        }
    }

    public void OnCancelClick()
    {
        SetActive(false);
    }
}
