using System.Collections.Immutable;

namespace BrisaTec.Services
{
}
