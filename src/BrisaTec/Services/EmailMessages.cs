using System.Collections.Immutable;
using System.Timers;


namespace BrisaTec.Services
{
}
