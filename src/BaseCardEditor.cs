using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Immutable;
using TMPro;
using BrisaTec;
using BrisaTec.Debugging;

namespace BrisaTec.Ccg
{
}
