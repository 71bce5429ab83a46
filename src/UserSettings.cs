using BrisaTec;

namespace BrisaTec.Ccg
{
}
