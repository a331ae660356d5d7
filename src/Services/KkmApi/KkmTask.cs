namespace EvvoDex.Services.KkmApi
{
}
