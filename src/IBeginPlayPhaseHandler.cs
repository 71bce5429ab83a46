/*
 * Handler that Unity's event system can send to when a play phase begins, passing a resume flag
 * and a presentationSGame.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using TMPro;
using System.Collections.Immutable;
using BrisaTec;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    public interface IBeginPlayPhaseHandler : IEventSystemHandler
    {
        void OnBeginPlayPhase(bool resume, SGame presentationSGame);
    }
}
