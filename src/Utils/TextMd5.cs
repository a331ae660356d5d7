using System.Security.Cryptography;

namespace EvvoDex.Utils
{
}
