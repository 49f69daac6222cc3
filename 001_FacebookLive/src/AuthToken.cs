/*
 * Turns a token reply from the authorization call into an AuthToken that holds only the access
 * token and its lifetime. AuthTokenJson counts as failed if the shared Response check fails or
 * either OAuth error string is set. FromJsonToken throws ArgumentException for such a reply.
 */
using FacebookLive.ApiBase;

namespace FacebookLive
{
    public class AuthToken
    {
        public string access_token;
        public int expires_in;

        public static AuthToken FromJsonToken(AuthTokenJson jsonToken)
        {
            if (jsonToken.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new AuthToken
            {
                access_token = jsonToken.access_token,
                expires_in = jsonToken.expires_in
            };
        }
    }

    public class AuthTokenJson : Response
    {
        public string access_token;
        public string token_type;
        public int expires_in;
        public string scope;
        public int created_at;

        /// <summary>
        /// This string field hides the inherited FacebookMessage error, so the base class's error
        /// object has to be reached through base.error.
        /// </summary>
        public string error;
        public string error_description;

        public override bool IsSuccessful
        {
            get
            {
                return base.IsSuccessful &&
                        string.IsNullOrEmpty(this.error) &&
                        string.IsNullOrEmpty(this.error_description);
            }
        }

        public override string ErrorMessage
        {
            get
            {
                return this.IsSuccessful
                    ? null
                    : string.IsNullOrEmpty(this.error_description) ? base.error.Message : this.error_description;
            }
        }
    }
}
