/*
 * Delegate that receives a start URL string and returns nothing.
 */
namespace JALMERIX.OpenIDConnect.Login
{
    public delegate void OIDCWebLauncher(string startURL);
}
