/*
 * Maps a delete call's JSON reply to a FacebookDeleteAction that carries only its success flag,
 * throwing ArgumentException when the reply is null or reports an error.
 */
using FacebookLive.ApiBase;

namespace FacebookLive
{
    public class FacebookDeleteAction
    {
        public bool success;

        public static FacebookDeleteAction FromJsonToken(FacebookDeleteActionJson jsonToken)
        {
            if (jsonToken.IsNullOrUnsuccessful()) throw new System.ArgumentException();

            return new FacebookDeleteAction
                {
                    success = jsonToken.success
                };
        }
    }

    public class FacebookDeleteActionJson : Response
    {
        public bool success;
    }
}
