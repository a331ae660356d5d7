using System.Runtime.CompilerServices;
using EvvoDex.Drivers;
using EvvoDex.Drivers.GUI;
using EvvoDex.Drivers.Helpers;
using EvvoDex.Services;
using Google.Apis.Sheets.v4.Data;
using EvvoDex.Services.SaleExpress;
using EvvoDex.Services.StatisticsCollector;
using System.Text.Json.Nodes;
using EvvoDex.Utils;

namespace EvvoDex.Services.KkmApi
{
}
