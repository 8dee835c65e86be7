using System.Collections.Concurrent;
using System.Timers;

namespace BriviTro
{
}
