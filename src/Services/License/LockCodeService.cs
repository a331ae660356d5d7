using System.Management;

namespace EvvoDex.Services.License
{
}
