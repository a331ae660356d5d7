using System.IO.Compression;
using System.Text.Json.Nodes;

namespace EvvoDex.Services.KkmApi
{
}
