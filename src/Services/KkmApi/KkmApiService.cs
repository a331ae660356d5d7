using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace EvvoDex.Services.KkmApi
{
}
