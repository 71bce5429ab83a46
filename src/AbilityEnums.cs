using System.Collections.Immutable;

namespace BrisaTec.Ccg
{
}
