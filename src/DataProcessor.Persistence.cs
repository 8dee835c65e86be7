using System.Collections.Concurrent;
using System.Text.Json;
using System.Timers;

namespace BriviTro
{
}
