/*
 * Difficulty choices; None is 0, the value of an unset field.
 */
using UnityEngine;
using BrisaTec;


namespace BrisaTec.Ccg
{
    public enum GameDifficulty
    {
        None = 0,
        Easy,
        Hard
    }
}
