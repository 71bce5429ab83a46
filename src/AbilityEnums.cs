using System.Collections.Immutable;
using BrisaTec.Debugging;

namespace BrisaTec.Ccg
{
}
