// Stand-in for the parent app's Exam.Assets.Scripts namespace: FacebookNativeBridge, the native
// side that takes the social SDK's app id and client token. It records the call among the
// "[fb] ..." lines (the token itself is not printed).
using Facebook.Unity;

namespace Exam.Assets.Scripts
{
    public static class FacebookNativeBridge
    {
        public static void IOS_FBSetDynamicCredentials(string appId, string clientToken)
        {
            FB.Record("native credentials set for app id " + appId + (string.IsNullOrEmpty(clientToken) ? " without a token" : " with a token"));
        }
    }
}
