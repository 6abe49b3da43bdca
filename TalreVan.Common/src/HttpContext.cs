/*
 * Gives static code the current ASP.NET Core request context once Configure has stored an
 * accessor, and drops it again on Reset.
 */
using Microsoft.AspNetCore.Http;

namespace TalreVan.Common;

public static class HttpContext
{
    private static IHttpContextAccessor? m_httpContextAccessor;
    public static bool Configured { get; set; }

    public static void Configure(IHttpContextAccessor httpContextAccessor)
    {
        m_httpContextAccessor = httpContextAccessor;
        Configured = true;
    }

    public static void Reset()
    {
        m_httpContextAccessor = null;
        Configured = false;
    }

    public static Microsoft.AspNetCore.Http.HttpContext? Current
    {
        get
        {
            // Returns null before Configure or after Reset; otherwise the accessor answers, and it
            // gives null outside a request.
            if (Configured)
            {
                return m_httpContextAccessor!.HttpContext;
            }

            return null;
        }
    }
}
