using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;

namespace EvvoDex.Services.License
{
}
