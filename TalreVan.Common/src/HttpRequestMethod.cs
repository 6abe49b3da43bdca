/*
 * Lists the four HTTP verbs a request can name; WebFailover's ExecuteWithoutFailover<T> supports
 * only Get and Post.
 */
namespace TalreVan.Common
{
    public enum HttpRequestMethod
    {
        Get,
        Post,
        Put,
        Delete
    }
}
