using System.Collections.Immutable;
using UnityEngine;
using BrisaTec;

namespace BrisaTec.Ccg
{
}
