
namespace EvvoDex.Services.KkmApi
{
}
