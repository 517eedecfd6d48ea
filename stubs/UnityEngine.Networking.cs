// Stand-in for Unity's UnityEngine.Networking: a real HTTP request through HttpClient, whose https certificate
// the request's certificateHandler accepts or refuses.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract class CertificateHandler
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;

        internal bool Validate(byte[] certificateData) => ValidateCertificate(certificateData);
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
        public string error { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        private readonly HttpRequestMessage _message;

        public CertificateHandler certificateHandler { get; set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        private UnityWebRequest(HttpRequestMessage message)
        {
            _message = message;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(new HttpRequestMessage(HttpMethod.Get, uri));

        public static UnityWebRequest Post(string uri, WWWForm form) =>
            new UnityWebRequest(new HttpRequestMessage(HttpMethod.Post, uri) { Content = new FormUrlEncodedContent(form.Fields) });

        public AsyncOperation SendWebRequest() => new AsyncOperation(Task.Run(Send));

        private async Task Send()
        {
            HttpClientHandler handler = new HttpClientHandler();
            if (certificateHandler != null)
            {
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => certificateHandler.Validate(certificate.GetRawCertData());
            }
            using HttpClient client = new HttpClient(handler);
            try
            {
                HttpResponseMessage response = await client.SendAsync(_message);
                downloadHandler.text = await response.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                // Every failure ends up in downloadHandler.error, and text stays null; Unity
                // reports connection failures through UnityWebRequest.error and result, which this
                // class does not have.
                downloadHandler.error = e.Message;
            }
        }

        public void Dispose() => _message.Dispose();
    }
}
