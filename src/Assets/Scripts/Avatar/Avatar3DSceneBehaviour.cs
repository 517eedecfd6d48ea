/*
 * Picks the avatar whose URL equals the given data, or for an unmatched non-empty value adds a new
 * holder to the list; null or empty data leaves nothing selected. A coroutine then logs the
 * selection and calls onLoaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Avatar3DSceneBehaviour : MonoBehaviour
{
    [SerializeField] private List<AvatarMetadataHolder> _avatars = new List<AvatarMetadataHolder>();

    private AvatarMetadataHolder _currentAvatar = null;

    public void Initialize(string avatarData, Action onLoaded)
    {
        _currentAvatar = _avatars.Find(a => a.URL == avatarData);
        if (_currentAvatar == null && !string.IsNullOrEmpty(avatarData))
        {
            // a custom avatar made in the editor
            _currentAvatar = new GameObject("CustomAvatar").AddComponent<AvatarMetadataHolder>();
            _currentAvatar.URL = avatarData;
            _avatars.Add(_currentAvatar);
        }

        StartCoroutine(LoadAvatarsRoutine(onLoaded));
    }

    public void GoToCurrentSelectedAvatar()
    {
        Debug.Log("Avatar scene on " + (_currentAvatar != null ? _currentAvatar.URL : "no avatar"));
    }

    private IEnumerator LoadAvatarsRoutine(Action onLoaded)
    {
        // Waits one frame, so onLoaded never runs inside Initialize.
        yield return null;

        GoToCurrentSelectedAvatar();
        onLoaded?.Invoke();
    }
}
