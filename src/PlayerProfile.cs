using UnityEngine;
using BrisaTec;
using BrisaTec.Debugging;
using BrisaTec.Serialization;
using BrisaTec.Services;

namespace BrisaTec.Ccg
{
}
