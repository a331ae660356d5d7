/*
 * Two endpoint kinds; DavFiles is zero, so it is the default value.
 */
namespace EvvoDex.Services.Nextcloud;

public enum NextcloudEndpoint
{
    DavFiles,
    WebDav
}
