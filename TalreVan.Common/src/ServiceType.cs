/*
 * Numbers four service kinds explicitly, from Client as 0 to BackendPassword as 3.
 */
namespace TalreVan.Common;

public enum ServiceType
{
    Client = 0,
    Frontend = 1,
    Backend = 2,
    BackendPassword = 3
}
