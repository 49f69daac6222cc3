/*
 * Copies a parsed token response into an AuthToken, throwing ArgumentException instead when a
 * response helper rejects it.
 */
using System;


namespace DailyMotion
{
    public class AuthToken
    {
        public string access_token;

        public int expires_in;

        public string refresh_token;

        public static AuthToken FromJsonToken(AuthTokenJson jsonToken)
        {
            // The three fields are only read after this check passes, so a rejected response never
            // yields a token.
            if (ApiBase.ResponseHelper.IsNullOrUnsuccessful(jsonToken))
            {
                throw new ArgumentException();
            }
            return new AuthToken
            {
                access_token = jsonToken.access_token,
                expires_in = jsonToken.expires_in,
                refresh_token = jsonToken.refresh_token
            };
        }
    }
}
