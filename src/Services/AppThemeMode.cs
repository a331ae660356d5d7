/*
 * Two theme choices; Light is zero, so an unset value means Light.
 */
namespace EvvoDex.Services;

public enum AppThemeMode
{
    Light,
    Dark
}
