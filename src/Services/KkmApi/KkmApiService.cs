using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using EvvoDex.Dtos;

namespace EvvoDex.Services.KkmApi
{
}
