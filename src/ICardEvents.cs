using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
}
