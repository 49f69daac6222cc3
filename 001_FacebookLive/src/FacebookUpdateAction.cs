/*
 * Maps an update call's JSON reply to the id it returns, throwing ArgumentException when the reply
 * is null or reports an error.
 */
using FacebookLive.ApiBase;

namespace FacebookLive
{
    public class FacebookUpdateAction
    {
        public string id;

        public static FacebookUpdateAction FromJsonToken(FacebookUpdateActionJson jsonToken)
        {
            if (jsonToken.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new FacebookUpdateAction
            {
                id = jsonToken.id
            };
        }
    }

    public class FacebookUpdateActionJson : Response
    {
        public string id;
    }
}
