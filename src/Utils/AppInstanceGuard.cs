namespace EvvoDex.Utils
{
}
