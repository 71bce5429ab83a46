/*
 * Holds a community panel's tab index, scroll position and nested player-profile parameters
 * together as one object, all set once through the constructor.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CommunityPanelParams
    {
        public int Tab;
        public float ScrollPos;
        public ShowPlayerProfileParams PlayerProfilePanelParams;

        public CommunityPanelParams(int tab, float scrollPos, ShowPlayerProfileParams playerProfilePanelParams)
        {
            Tab = tab;
            ScrollPos = scrollPos;
            PlayerProfilePanelParams = playerProfilePanelParams;
        }
    }
}
