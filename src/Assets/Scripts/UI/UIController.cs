/*
 * Switches between the sign-in panel and the main menu, shows or hides the avatar page and the
 * waiting overlay, and exposes the alert window. Opening the menu without the avatar page also
 * follows ApplicationBehaviour's event hash: the cloud provider turns the hash into an invite,
 * then the invite's code into an exhibition, which is loaded. A failure at either step shows that
 * step's message in the alert.
 */
using UnityEngine;

public class UIController : MonoBehaviour
{
    [SerializeField] private AuthorizationPanel _authorizationPanel = null;
    [SerializeField] private GameObject _mainMenuWindow = null;
    [SerializeField] private SelectAvatarPageBehaviour _selectAvatarPage = null;
    [SerializeField] private GameObject _awaiterWindow = null;
    [SerializeField] private AllertWindow _allertWindow = null;

    public AllertWindow Allert => _allertWindow;

    public void OpenAuthorization()
    {
        _mainMenuWindow.SetActive(false);
        _authorizationPanel.gameObject.SetActive(true);
    }

    public void OpenMainMenu(bool openAvatarPage)
    {
        _authorizationPanel.gameObject.SetActive(false);
        _mainMenuWindow.SetActive(true);

        if (openAvatarPage)
        {
            _selectAvatarPage.Activate();
        }
        else
        {
            _selectAvatarPage.Deactivate();
            OpenExhibitionByEventHash();
        }
    }

    public void SetActiveAwaiterWindow(bool value)
    {
        _awaiterWindow.SetActive(value);
    }

    private async void OpenExhibitionByEventHash()
    {
        string eventHash = ApplicationBehaviour.Instance.EventHash;
        // With no hash, nothing is looked up and no alert appears.
        if (string.IsNullOrEmpty(eventHash))
        {
            return;
        }

        LanrolinCloudProvider cloudProvider = ApplicationBehaviour.Instance.CloudProvider;
        (ExhibitionInviteData invite, string message) = await cloudProvider.TryGetExhibitionInviteByHash(eventHash);
        ExhibitionData exhibition = null;
        if (invite != null)
        {
            (exhibition, message) = await cloudProvider.TryInviteToExhibitionByCode(invite.invite_code);
        }

        if (exhibition != null)
        {
            ApplicationBehaviour.Instance.LoadExhibition(exhibition);
        }
        else
        {
            // Shows the message of whichever step failed: the hash lookup when invite is null,
            // otherwise the invite-code call.
            _allertWindow.ShowAllert(message);
        }
    }
}
