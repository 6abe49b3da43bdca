using JALMERIX.OpenIDConnect.Login;

namespace TalreVan.GarleRia
{
    /// <summary>
    /// Signs the user in with an OpenID Connect provider and keeps the access and refresh tokens.
    /// </summary>
    public interface IOidcLoginProvider
    {
        OIDCLoginResponseMessage PerformLogin(OIDCLoginRequestMessage.LoginPrompt loginPrompt);
        void CancelLogin();
        string GetAccessToken();
        bool IsAccessTokenValid();
        void SaveCachedAccessToken();
        void DeleteAccessToken();
        void DeleteRefreshToken();
    }
}
