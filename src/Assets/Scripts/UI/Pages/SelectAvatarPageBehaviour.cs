/*
 * Shows the avatar selection scene as a tab. The first activation builds it from the profile's
 * avatar_data behind a waiting overlay, and later ones jump to the current selection. Choosing an
 * avatar saves it locally and to the cloud, while the custom-avatar path sends the user to the web
 * editor and then rebuilds the scene from a refreshed profile.
 */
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

    /// <summary>
    /// Set by the scene's completion callback, not when Initialize is called, so an activation
    /// before loading finishes starts loading again.
    /// </summary>
    private bool _isAvatarsLoaded = false;


    public sealed override void Activate()
    {
        base.Activate();

        // Guests get no custom-avatar button.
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
            ApplicationBehaviour.Instance.UI.SetActiveAwaiterWindow(true);

            _avatarSelectScene.Initialize(
            ApplicationBehaviour.Instance.CloudProvider.LocalUserProfile.avatar_data,
            () =>
            {
                ApplicationBehaviour.Instance.UI.SetActiveAwaiterWindow(false);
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
        // UpdateAvatar sets the same field too; it runs without being awaited, so the menu opens
        // at once.
        ApplicationBehaviour.Instance.CloudProvider.LocalUserProfile.avatar_data = avatarUrl;
        ApplicationBehaviour.Instance.CloudProvider.UpdateAvatar(avatarUrl);

        ApplicationBehaviour.Instance.UI.OpenMainMenu(false);
    }

    public void OnCreateCustomAvatar()
    {
        // The overlay is not hidden here; the reload that Activate starts after a refresh hides it
        // when it completes.
        ApplicationBehaviour.Instance.UI.SetActiveAwaiterWindow(true);

        _refreshButton.SetActive(true);
        _createCustomAvatarButton.SetActive(false);

        Application.OpenURL(ApplicationBehaviour.EDITOR_LINK + "/profile/avatar/");
    }

    public async void OnRefreshButtonClick()
    {
        await ApplicationBehaviour.Instance.CloudProvider.RefreshProfile();

        // Clearing the flag makes Activate rebuild the scene from the refreshed avatar_data
        // instead of reusing the loaded one.
        _isAvatarsLoaded = false;
        Activate();

        _createCustomAvatarButton.SetActive(true);
        _refreshButton.SetActive(false);
    }
}
