using System.Runtime.CompilerServices;
using EvvoDex.Services;
using Google.Apis.Sheets.v4.Data;
using System.Text.Json.Nodes;
using EvvoDex.Utils;

namespace EvvoDex.Services.KkmApi
{
}
