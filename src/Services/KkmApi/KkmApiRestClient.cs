using EvvoDex.Ofd;

namespace EvvoDex.Services.KkmApi
{
}
