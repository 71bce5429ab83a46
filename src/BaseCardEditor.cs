using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Immutable;
using TMPro;
using BrisaTec;

namespace BrisaTec.Ccg
{
}
