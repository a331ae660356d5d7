namespace EvvoDex.Services;

public static partial class KktChecks
{
    public enum ZeroSumsDisableResult
    {
        Disabled,
        AlreadyDisabled,
        NotSupported,
        Failed
    }

    public enum ToiletCodeWriteResult
    {
        Written,
        Updated,
        Removed,
        NotFound,
        NoFreeLines,
        Failed
    }
}
