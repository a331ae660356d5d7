using EvvoDex.Utils;

namespace EvvoDex.Services.KkmApi
{
}
