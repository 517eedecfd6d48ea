using System;
using UnityEngine;

public class SelectAvatarPageBehaviour : TabContent
{
    [SerializeField]
    private Avatar3DSceneBehaviour _avatarSelectScene;
    [SerializeField]
    private GameObject _createCustomAvatarButton;
    [SerializeField]
    private GameObject _refreshButton;

    private bool _isAvatarsLoaded = false;


    public sealed override void Activate()
    {
        base.Activate();

        if (ApplicationBehaviour.EnterAsGuest)
        {
            _createCustomAvatarButton.SetActive(false);
        }

        _avatarSelectScene.gameObject.SetActive(true);

        if (_isAvatarsLoaded)
        {
            _avatarSelectScene.GoToCurrentSelectedAvatar();
        }
        else
        {
            Singleton<ApplicationBehaviour>.Instance.UI.SetActiveAwaiterWindow(true);

            _avatarSelectScene.Initialize(
            Singleton<ApplicationBehaviour>.Instance.CloudProvider.LocalUserProfile.avatar_data,
            () =>
            {
                Singleton<ApplicationBehaviour>.Instance.UI.SetActiveAwaiterWindow(false);
                _isAvatarsLoaded = true;
            });
        }
    }

    public sealed override void Deactivate()
    {
        base.Deactivate();

        _avatarSelectScene.gameObject.SetActive(false);
    }

    public void OnAvatarChanged(string avatarUrl)
    {
        Singleton<ApplicationBehaviour>.Instance.CloudProvider.LocalUserProfile.avatar_data = avatarUrl;
        Singleton<ApplicationBehaviour>.Instance.CloudProvider.UpdateAvatar(avatarUrl);

        Singleton<ApplicationBehaviour>.Instance.UI.OpenMainMenu(false);
    }

    public void OnCreateCustomAvatar()
    {
        Singleton<ApplicationBehaviour>.Instance.UI.SetActiveAwaiterWindow(true);

        _refreshButton.SetActive(true);
        _createCustomAvatarButton.SetActive(false);

        Application.OpenURL(ApplicationBehaviour.EDITOR_LINK + "/profile/avatar/");
    }

    public async void OnRefreshButtonClick()
    {
        await Singleton<ApplicationBehaviour>.Instance.CloudProvider.RefreshProfile();

        _isAvatarsLoaded = false;
        Activate();

        _createCustomAvatarButton.SetActive(true);
        _refreshButton.SetActive(false);
    }
}
