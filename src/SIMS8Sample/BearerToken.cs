using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace SIMS8Sample
{
    public class BearerToken
    {
        public string Token;

        /// <summary>
        /// Asks the token service at arq.STS for a client-credentials token; Token is "" when the
        /// request fails or the reply holds no access_token.
        /// </summary>
        public BearerToken(AuthRequest arq, HttpClient client)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            form.Add("grant_type", "client_credentials");
            form.Add("client_id", arq.Client_ID);
            form.Add("client_secret", arq.Secret);
            form.Add("scope", arq.Scopes);
            form.Add("acr_values", "tenant:" + arq.Organisation_ID);

            try
            {
                HttpResponseMessage reply = client.PostAsync(arq.STS, new FormUrlEncodedContent(form)).Result;
                JObject json = JObject.Parse(reply.Content.ReadAsStringAsync().Result);
                Token = (string)json["access_token"] ?? "";
            }
            catch (Exception)
            {
                Token = "";
            }
        }
    }
}
