/*
 * Shows and hides the guest entry form and submits a first and last name to the cloud provider's
 * guest authorization. It marks the session as guest before the request, then follows the same
 * success and error path as the login panel.
 */
using TMPro;
using UnityEngine;

public class AuthorizeAsGuestPanel : MonoBehaviour
{
    [SerializeField] private CanvasGroup _canvasGroup = null;
    [SerializeField] private TMP_InputField _firstNameInput = null;
    [SerializeField] private TMP_InputField _lastNameInput = null;

    public void SetActive(bool value)
    {
        // The fields are cleared on both show and hide, so a reopened form starts empty.
        _firstNameInput.text = string.Empty;
        _lastNameInput.text = string.Empty;

        _canvasGroup.SetActive(value);
    }

    public async void OnSubmitClick()
    {
        // Only the first name is required; an empty last name is sent as it is.
        if (string.IsNullOrEmpty(_firstNameInput.text))
        {
            return;
        }

        ApplicationBehaviour.EnterAsGuest = true;
        ApplicationBehaviour.Instance.UI.SetActiveAwaiterWindow(true);

        (bool success, string message) = await ApplicationBehaviour.Instance.CloudProvider.TryAuthorizationAsGuestPOST(_firstNameInput.text, _lastNameInput.text);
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

    public void OnBackClick()
    {
        SetActive(false);
    }
}
