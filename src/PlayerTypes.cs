using System.Collections.Immutable;
using UnityEngine;
using BrisaTec;
using BrisaTec.Debugging;

namespace BrisaTec.Ccg
{
}
