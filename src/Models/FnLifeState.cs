/*
 * Lifecycle states with fixed values 0 to 5; Unknown is the zero default.
 */
namespace EvvoDex.Models;

/// <summary>Рабочее состояние ФН.</summary>
public enum FnLifeState
{
    Unknown        = 0,
    Initial        = 1,
    Configured     = 2,
    FiscalMode     = 3,
    PostFiscalMode = 4,
    AccessArchive  = 5
}
