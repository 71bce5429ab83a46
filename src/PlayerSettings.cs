using UnityEngine;
using BrisaTec;
using BrisaTec.Services;

namespace BrisaTec.Ccg
{
}
