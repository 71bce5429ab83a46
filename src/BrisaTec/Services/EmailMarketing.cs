using System.Collections.Immutable;
using BrisaTec;

namespace BrisaTec.Services
{
}
