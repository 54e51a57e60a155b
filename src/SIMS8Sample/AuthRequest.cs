namespace SIMS8Sample
{
    /// <summary>
    /// Credentials and addresses for the client-credentials token request.
    /// </summary>
    public class AuthRequest
    {
        public string Scopes;
        public string STS;
        public string OCP_APIM_Key;
        public string Client_ID;
        public string Organisation_ID;
        public string Secret;
    }
}
