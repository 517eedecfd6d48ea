/*
 * Keeps a URL string on a GameObject for other components to read.
 */
using UnityEngine;

public class AvatarMetadataHolder : MonoBehaviour
{
    public string URL;
}
