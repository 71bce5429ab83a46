using System.Collections.Immutable;
using System.Timers;

using BrisaTec.Services.Models;

namespace BrisaTec.Services
{
}
