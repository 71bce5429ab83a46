using BrisaTec;
using BrisaTec.Serialization;

namespace BrisaTec.Ccg
{
}
