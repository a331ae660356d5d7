using Microsoft.Win32;

namespace EvvoDex.Utils
{
}
