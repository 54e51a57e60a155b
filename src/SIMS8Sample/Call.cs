/*
 * Sends a GET or a JSON POST to one fixed address and returns the reply body as text. Both paths
 * build a request and hand it to Send, which adds the bearer token and the subscription key header
 * and then blocks until the reply is read.
 */
using System.Net.Http;
using System.Text;

namespace SIMS8Sample
{
    public class Call
    {
        public string Uri;

        public Call(string uri)
        {
            Uri = uri;
        }

        public string Execute(string token, HttpClient client, string ocpApimKey)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, Uri), token, client, ocpApimKey);
        }

        public string Post(string token, HttpClient client, string ocpApimKey, string body)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Uri);
            // The body must already be JSON text. It goes out as UTF-8 with an application/json
            // content type.
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return Send(request, token, client, ocpApimKey);
        }

        /// <summary>
        /// The headers go on the request, not on the shared client; the body comes back whatever
        /// the status.
        /// </summary>
        string Send(HttpRequestMessage request, string token, HttpClient client, string ocpApimKey)
        {
            request.Headers.Add("Authorization", "Bearer " + token);
            request.Headers.Add("Ocp-Apim-Subscription-Key", ocpApimKey);
            // Reading .Result blocks the calling thread. A failed connection comes out of here as
            // an AggregateException, since Send does not catch it.
            HttpResponseMessage reply = client.SendAsync(request).Result;
            return reply.Content.ReadAsStringAsync().Result;
        }
    }
}
