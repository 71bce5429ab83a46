using BrisaTec;
using BrisaTec.Debugging;
using BrisaTec.Serialization;

using BrisaTec.Services.Models;

namespace BrisaTec.Services
{
}
