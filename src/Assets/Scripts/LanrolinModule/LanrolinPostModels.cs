/*
 * Supplies the pieces the cloud client plugs into its requests. A certificate handler checks the
 * server's public key, and a JSON envelope of status, data and message receives each response,
 * with one concrete subclass per endpoint's data shape.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using UnityEngine.Networking;

internal class AcceptAllCertificatesSignedWithASpecificPublicKey : CertificateHandler
{
    /// <summary>
    /// Hex string in the form GetPublicKeyString returns; it is compared with the presented
    /// certificate's key, ignoring case.
    /// </summary>
    private static string PUB_KEY = "3082010a0282010100c09b71104640326d9e88d31a7bbb977006e2da22966adce5f96d97011415c9e349a238b4634c88cd1c0b3385df8a9e1d019c06d9de6f52480a80aae15553b6008e4d5d33c084b0f2c0ebc8d18a54a3c143c93b5754a27822a90c9d6212b0bce6a27ebd567ea2f98195b9856f81bfb53e1f274818e4ca011d8b3cf2e72e958c3faab73682f724272a451c8df5d977d92cadca6f3ddc20b1b605e987bd1997da51ac8dbc59945f1f67aae98e0cce013b4bbd6db38c62dd75171f197f0b57929f678cb47e2f734700b766b75e44f3ac186ab8583d39a7019bb8aba4aab8a6bd84d7fdc08d2a1dc987e198a8932972297a98984950d0235cabcffbf00264ad1bea890203010001";

    /// <summary>
    /// Accepts only an exact public-key match; certificate data that cannot be parsed is rejected
    /// through the catch.
    /// </summary>
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        try
        {
            X509Certificate2 certificate = new X509Certificate2(certificateData);
            string publicKey = certificate.GetPublicKeyString();
            return string.Equals(publicKey, PUB_KEY, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// On a false status the provider passes message back as the error text; data is read only when
/// status is true.
/// </summary>
public abstract class LanrolinCloudApiResponse<T>
{
    public bool status;
    public T data;
    public string message;
}

public class ExhibitionInviteData
{
    public int id;
    public string invite_code;
}




public class AuthorizationResponce : LanrolinCloudApiResponse<Dictionary<string, string>> { }
public class ProfileResponce : LanrolinCloudApiResponse<UserProfile> { }
public class DemoUserExhibitionsResponce : LanrolinCloudApiResponse<List<ExhibitionData>> { }
public class ExhibitionInfoResponce : LanrolinCloudApiResponse<ExhibitionData> { }
public class RegistrationResponce : LanrolinCloudApiResponse<object> { }
public class InviteByHashResponce : LanrolinCloudApiResponse<ExhibitionInviteData> { }
