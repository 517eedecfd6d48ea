/*
 * Talks to the cloud API over HTTPS. It signs a user in with credentials or as a guest, then loads
 * the profile and the exhibition list with their details, and it also serves invite lookups,
 * avatar updates and visit metrics. Sign-in stores the returned token first, because the profile,
 * exhibition and later requests all put it in their query string. Every request goes through the
 * GET and POST helpers at the end, which attach the public-key-checking certificate handler; the
 * generic ones turn the JSON body into a response object or null. Failures come back through
 * _errorMessage, which each helper clears before sending and callers read after awaiting.
 */
using Newtonsoft.Json;
using Numba.Awaiting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public class LanrolinCloudProvider : MonoBehaviour
{
    /// <summary>
    /// Filled by TryGetProfile from the profile response; stays null until a sign-in reaches that
    /// step.
    /// </summary>
    private UserProfile _userProfile = null;

    /// <summary>
    /// Set from the "token" entry of a successful sign-in and appended as access-token to the
    /// profile, exhibition, invite, avatar and metric URIs.
    /// </summary>
    private string _cloudApiAccesToken = string.Empty;
    /// <summary>
    /// Last failure text shared by all calls: the request helpers reset it to empty before sending,
    /// and the public methods read it after the awaited step that may have set it.
    /// </summary>
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Same instance the property hands out, so anyone holding it sees TryGetExhibitions clear and
    /// refill it in place.
    /// </summary>
    private List<ExhibitionData> _avaliableExhibitions = new List<ExhibitionData>();



    public string Token
    {
        get
        {
            return _cloudApiAccesToken;
        }
    }

    public UserProfile LocalUserProfile
    {
        get
        {
            return _userProfile;
        }
    }

    public List<ExhibitionData> AvaliableExhibitions
    {
        get
        {
            return _avaliableExhibitions;
        }
    }

    /// <summary>
    /// The tuple reads _errorMessage only after the await finishes, since tuple elements are
    /// evaluated left to right, so it carries whatever message the sign-in chain left.
    /// </summary>
    public async Task<(bool, string)> TryAuthorization(string login, string password)
    {
        _errorMessage = string.Empty;
        return (await RequestAuthorizationPOST(login, password), _errorMessage);
    }

    /// <summary>
    /// The mail address is sent as both email and username, so the account later signs in with it
    /// as login. A null result, from a transport error or an unparsable body, becomes the fixed
    /// "Connection error" text; otherwise the server's status and message are returned as they are.
    /// </summary>
    public async Task<(bool, string)> RegisterNewUser(string mail, string password, string fName, string lName)
    {
        WWWForm registrationForm = new WWWForm();
        registrationForm.AddField("email", mail);
        registrationForm.AddField("username", mail);
        registrationForm.AddField("password", password);
        registrationForm.AddField("first_name", fName);
        registrationForm.AddField("last_name", lName);

        string registrationUri = ApplicationBehaviour.CLOUD_API_LINK + "register/";
        RegistrationResponce result = await PostApiRequest<RegistrationResponce>(registrationUri, registrationForm);
        if (result == null)
        {
            return (false, "Connection error");
        }

        return (result.status, result.message);
    }

    /// <summary>
    /// Guest sign-in runs the same chain as credential sign-in (token, then profile, then
    /// exhibitions) and stops at the first failed step. Success returns a null message rather than
    /// an empty one.
    /// </summary>
    public async Task<(bool, string)> TryAuthorizationAsGuestPOST (string firstName, string lastName)
    {
        _errorMessage = string.Empty;

        WWWForm guestTokenForm = new WWWForm();
        guestTokenForm.AddField("first_name", firstName);
        guestTokenForm.AddField("last_name", lastName);

        string guestTokenUri = ApplicationBehaviour.CLOUD_API_LINK + "fetchguesttoken/";
        AuthorizationResponce result = await PostApiRequest<AuthorizationResponce>(guestTokenUri, guestTokenForm);

        if (result == null)
        {
            _errorMessage = "No responce from the server";
            return (false, _errorMessage);
        }

        if (result.status)
        {
            // A success response must contain a "token" entry, or the dictionary indexer throws
            // KeyNotFoundException. The token is stored before the next calls because their URIs
            // are built from it.
            _cloudApiAccesToken = result.data["token"];
            if (await TryGetProfile())
            {
                if (await TryGetExhibitions())
                {
                    return (true, null);
                }
                else
                {
                    return (false, _errorMessage);
                }
            }
            else
            {
                return (false, _errorMessage);
            }
        }
        else
        {
            _errorMessage = result.message;
            return (false, _errorMessage);
        }
    }


    /// <summary>
    /// Returns only the outcome; the reason is left in _errorMessage for TryAuthorization to read.
    /// </summary>
    private async Task<bool> RequestAuthorizationPOST (string login, string password)
    {
        WWWForm authForm = new WWWForm();
        authForm.AddField("username", login);
        authForm.AddField("password", password);

        string authUri = ApplicationBehaviour.CLOUD_API_LINK + "fetchtoken/";
        AuthorizationResponce result = await PostApiRequest<AuthorizationResponce>(authUri, authForm);
        if (result == null)
        {
            _errorMessage = "No responce from the server";
            return false;
        }

        UnityEngine.Debug.Log(result.message);

        if (result.status)
        {
            _cloudApiAccesToken = result.data["token"];
            if (await TryGetProfile())
            {
                if (await TryGetExhibitions())
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        else
        {
            _errorMessage = result.message;
            return false;
        }
    }

    /// <summary>
    /// Replaces the cached profile only on success. On a null response or a false status, the old
    /// profile is kept and the reason goes to _errorMessage.
    /// </summary>
    private async Task<bool> TryGetProfile()
    {
        string uri = $"{ApplicationBehaviour.CLOUD_API_LINK}profile/?access-token={_cloudApiAccesToken}";

        ProfileResponce result = await GetApiRequest<ProfileResponce>(uri);
        if (result == null)
        {
            _errorMessage = "No responce from the server";
            return false;
        }

        if (result.status)
        {
            _userProfile = result.data;
            // The profile derives its CommunicationId from the access token, so this has to run
            // after the token is stored.
            _userProfile.Initialize(_cloudApiAccesToken);
            return true;
        }
        else
        {
            _errorMessage = result.message;
            return false;
        }
    }


    /// <summary>
    /// Rebuilds the exhibition list. It fetches the list of entries, starts one detail request per
    /// entry without awaiting them, and polls a shared countdown until every request has reported
    /// back. It then sorts the entries that succeeded.
    /// </summary>
    public async Task<bool> TryGetExhibitions()
    {
        // Cleared up front, so if the list request fails the list stays empty rather than keeping
        // earlier entries.
        _avaliableExhibitions.Clear();

        string exhibitionsUri = $"{ApplicationBehaviour.CLOUD_API_LINK}exhibitions/?access-token={_cloudApiAccesToken}";
        DemoUserExhibitionsResponce responce = await GetApiRequest<DemoUserExhibitionsResponce>(exhibitionsUri);
        if (responce == null)
        {
            _errorMessage = "No responce from the server";
            return false;
        }

        Stopwatch sw = new Stopwatch();
        sw.Start();

        if (responce.status)
        { 
            // The countdown starts at the number of entries, and each detail request's callback
            // decrements it once, whether or not the request succeeded. With 3 entries it goes 3,
            // 2, 1, 0 and the wait below ends; an empty list starts at 0 and skips the wait.
            int count = responce.data.Count;
            for (int i = 0; i < responce.data.Count; i++)
            {
                // The returned Task is not awaited, so the requests run concurrently; each
                // successful one adds its entry to _avaliableExhibitions itself.
                TryGetExhibitionInfo(responce.data[i], () => count--);
            }

            // Checked once per second, so the wait ends on the first tick after the last callback.
            // If all requests finish at 1.3 s, the check at 1 s still sees a count above zero and
            // the loop exits after the 2 s tick.
            while(count > 0) 
            { 
                await Task.Delay(1000);
            }

            // Logged in seconds: 2000 ms prints DURATION: 2.
            long duration = sw.ElapsedMilliseconds;
            UnityEngine.Debug.Log(string.Format("DURATION: {0}", duration / 1000f));
            // Orders by ExhibitionType ascending. Entries arrive in completion order and List.Sort
            // is not stable, so the order within one type is not fixed.
            _avaliableExhibitions.Sort((ex1, ex2) =>
            {
                if (ex1.ExhibitionType == ex2.ExhibitionType)
                {
                    return 0;
                }
                return ex1.ExhibitionType <= ex2.ExhibitionType ? -1 : 1;
            });
            return true;
        }
        else
        {
            _errorMessage = responce.message;
            return false;
        }
    }

    /// <summary>
    /// Fills one exhibition from its detail endpoint. The callback is invoked on both branches, so
    /// the countdown in TryGetExhibitions reaches zero once every request returns; only successful
    /// entries are added.
    /// </summary>
    private async Task<ExhibitionData> TryGetExhibitionInfo (ExhibitionData data, Action onCompleted)
    {
        string exhibitionInfoUri =  $"{ApplicationBehaviour.CLOUD_API_LINK}exhibitiondata/?access-token={_cloudApiAccesToken}&id={data.Id}";
        ExhibitionInfoResponce responce = await GetApiRequest<ExhibitionInfoResponce>(exhibitionInfoUri);
        if (responce != null && responce.status)
        {
            data.FillAdditionalData(responce.data);
           
            _avaliableExhibitions.Add(data);

            onCompleted?.Invoke();

            return data;
        }
        else
        {
            onCompleted?.Invoke();

            // With a null response the message becomes null.
            _errorMessage = responce?.message;
            return null;
        }
     }

    /// <summary>
    /// A null response, from a transport or parse failure, is reported like a success with no data:
    /// "Exhibition was not found". A false status passes the server's message through.
    /// </summary>
    public async Task<(ExhibitionData, string)> TryInviteToExhibitionByCode (string code)
    {
        string exhibitionByCodeUri = $"{ApplicationBehaviour.CLOUD_API_LINK}exhibitiondatabycode/?access-token={_cloudApiAccesToken}&code={code}";
        ExhibitionInfoResponce responce = await GetApiRequest<ExhibitionInfoResponce>(exhibitionByCodeUri);
        if (responce != null)
        {
            if (responce.status)
            {
                if (responce.data == null)
                {
                    return (null, "Exhibition was not found");
                }
                return (responce.data, null);
            }
            else
            {
                _errorMessage = responce.message;
                return (null, _errorMessage);
            }
        }
        else
        {
          return (null, "Exhibition was not found");
        }
    }


    /// <summary>
    /// Handles results the same way as TryInviteToExhibitionByCode, but looks the invite up by link
    /// hash instead of code.
    /// </summary>
    public async Task<(ExhibitionInviteData, string)> TryGetExhibitionInviteByHash (string hash)
    {
        string inviteByHashUri = $"{ApplicationBehaviour.CLOUD_API_LINK}exhibitiondatabyhash/?access-token={_cloudApiAccesToken}&link_hash={hash}";
        InviteByHashResponce responce = await GetApiRequest<InviteByHashResponce>(inviteByHashUri);
        if (responce != null)
        {
            if (responce.status)
            {
                if (responce.data == null)
                {
                    return (null, "Exhibition was not found");
                }
                return (responce.data, null);
            }
            else
            {
                _errorMessage = responce.message;
                return (null, _errorMessage);
            }
        }
        else
        {
            return (null, "Exhibition was not found");
        }
    }

    

    /// <summary>
    /// As async void it cannot be awaited, and the request result is discarded. The local profile
    /// changes before sending, so it holds the new recipe even if the upload fails; the form
    /// carries the recipe compressed by StringCompressor.
    /// </summary>
    public async void UpdateAvatar(string recipeString)
    {
        _userProfile.avatar_data = recipeString;

        WWWForm updateForm = new WWWForm();
        updateForm.AddField("data", StringCompressor.CompressString(recipeString));

        string updateAvatarUri = $"{ApplicationBehaviour.CLOUD_API_LINK}updateavatar/?access-token={_cloudApiAccesToken}";
        await PostApiRequest(updateAvatarUri, updateForm);
    }

    /// <summary>
    /// The boolean from TryGetProfile is dropped; on failure the cached profile stays as it was and
    /// _errorMessage holds the reason.
    /// </summary>
    public async Task RefreshProfile()
    {
        await TryGetProfile();
    }

    /// <summary>
    /// Fire-and-forget visit record: the exhibition id goes as form field "id", and the outcome is
    /// not reported.
    /// </summary>
    public async void Metric_ExhibitionEnter(int exhibitionID)
    {
        WWWForm metricForm = new WWWForm();
        metricForm.AddField("id", exhibitionID);

        string visitUri = $"{ApplicationBehaviour.CLOUD_API_LINK}visit/?access-token={_cloudApiAccesToken}";
        await PostApiRequest(visitUri, metricForm);
    }

    /// <summary>
    /// Counterpart of Metric_ExhibitionEnter, posted to the leave endpoint.
    /// </summary>
    public async void Metric_ExhibitionExit(int exhibitionID)
    {
        WWWForm metricForm = new WWWForm();
        metricForm.AddField("id", exhibitionID);

        string leaveUri = $"{ApplicationBehaviour.CLOUD_API_LINK}leave/?access-token={_cloudApiAccesToken}";
        await PostApiRequest(leaveUri, metricForm);
    }

    /// <summary>
    /// The attached handler accepts a server certificate only when its public key matches the
    /// stored one.
    /// </summary>
    public UnityWebRequest ConfigureGetRequestHTTPS(string uri)
    {
        UnityWebRequest request = UnityWebRequest.Get(uri);
        request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificPublicKey();
        return request;
    }

    /// <summary>
    /// Does not check the transport error: the body is parsed as it is, and an unparsable body
    /// yields null with the error logged. Disposal happens in finally, after the text has been
    /// read.
    /// </summary>
    private async Task<T> GetApiRequest<T> (string uri) where T : class
    {
        _errorMessage = string.Empty;

        UnityWebRequest request = ConfigureGetRequestHTTPS(uri);
        await request.SendWebRequest();

        // Only the part before '?' is logged, so query parameters such as the access token stay
        // out of the log; a URI without '?' is logged whole.
        UnityEngine.Debug.Log(uri.Split('?')[0] + "\n" + request.downloadHandler.text);

        T result = null;
        try
        {
            result = JsonConvert.DeserializeObject<T>(request.downloadHandler.text);
        }
        catch (Exception)
        {
            UnityEngine.Debug.LogError($"Error while parsing responce: \n {request.downloadHandler.text}");
        }
        finally
        {
            request.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Success means the download handler reports no error; the body is logged but not parsed.
    /// </summary>
    private async Task<bool> PostApiRequest(string uri, WWWForm form)
    {
        _errorMessage = string.Empty;

        UnityWebRequest request = UnityWebRequest.Post(uri, form);
        request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificPublicKey();
       
        await request.SendWebRequest();

        UnityEngine.Debug.Log(uri.Split('?')[0] + "\n" + request.downloadHandler.text);

        bool isSucceeded = false;
        if (string.IsNullOrEmpty(request.downloadHandler.error))
        {
            isSucceeded = true;
        }

        request.Dispose();

        return isSucceeded;
    }

    /// <summary>
    /// Returns null on a transport error, with the handler's error text in _errorMessage, or when
    /// the body cannot be parsed. Unlike GetApiRequest, it logs only the path, not the body.
    /// </summary>
    private async Task<T> PostApiRequest<T> (string uri, WWWForm form) where T : class
    {
        _errorMessage = string.Empty;

        UnityWebRequest request = UnityWebRequest.Post(uri, form);
        request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificPublicKey();

        await request.SendWebRequest();

        if (!string.IsNullOrEmpty(request.downloadHandler.error))
        {
            _errorMessage = request.downloadHandler.error;
            request.Dispose();
            return null;
        }

        UnityEngine.Debug.Log(uri.Split('?')[0]);

        T result = null;
        try
        {
            result = JsonConvert.DeserializeObject<T>(request.downloadHandler.text);
        }
        catch (Exception)
        {
            UnityEngine.Debug.LogError($"Error while parsing responce: \n {request.downloadHandler.text}");
        }
        finally
        {
            request.Dispose();
        }
        return result;
    }
}
