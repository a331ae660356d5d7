/*
 * Signature states; NotConfigured is zero, so it is the default value.
 */
namespace EvvoDex.Services.Security;

public enum CatalogSignatureStatus
{
    NotConfigured,
    Valid,
    Invalid,
    Missing,
    Unavailable
}
