using UnityEngine;
using BrisaTec;
using BrisaTec.Debugging;
using BrisaTec.Services;

namespace BrisaTec.Ccg
{
}
