/*
 * Holds the signed-in user's profile as read from the profile endpoint, with derived views of the
 * access role and display name. It can also turn itself into JSON to share with other visitors.
 */
using Newtonsoft.Json;
using UnityEngine.Networking;

public class UserProfile
{
    public string first_name;
    public string surname;
    public string last_name;
    public string phone;
    public string organization;
    public string job_post;
    public string country;
    public string city;
    public string photo_url;
    public string about;
    public string avatar_data;

    public string email;
    public string web;
    public string discord;
    public string twitter;
    public string facebook;
    public string instagram;
    public string youtube;
    public string linkedin;

    public int currentExhibitionAccessRole;

    public bool isVR;
    /// <summary>
    /// Casts the raw integer with no range check, so an unknown number gives a value matching no
    /// named role, and HasSpeakerRole is false for it.
    /// </summary>
    public ExhibitionAccessRole AccessRole
    {
        get
        {
            return (ExhibitionAccessRole)currentExhibitionAccessRole;
        }
    }
    public bool HasSpeakerRole
    {
        get
        {
            return AccessRole == ExhibitionAccessRole.Admin || 
                AccessRole == ExhibitionAccessRole.Speaker ||
                AccessRole == ExhibitionAccessRole.GrandMaster;
        }
    }

    public string DisplayName
    {
        get
        {
            // A null part becomes empty in concatenation: "Ann" with no last name gives "Ann ".
            return first_name + " " + last_name;
        }
    }

    public string CommunicationId;

    /// <summary>
    /// Called by the cloud provider after each successful profile fetch with the access token, from
    /// which CommunicationId is derived.
    /// </summary>
    public void Initialize(string localUserUniqKey)
    {
        CommunicationId = StringCompressor.CompressMD5(localUserUniqKey);
    }

    public string SerializeForOtherVisitors()
    {
        // Includes every public field and readable property, CommunicationId and DisplayName among
        // them.
        return JsonConvert.SerializeObject(this);
    }

    public void AfterDeserializeFromRemoteVisitor()
    {
    }
}
