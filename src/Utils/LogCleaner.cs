using System.Text.Json.Nodes;

namespace EvvoDex.Utils
{
}
