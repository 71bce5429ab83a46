/*
 * Specializes ProxySelectable for Unity's Dropdown, adding no members.
 */
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class ProxyDropdownSelectable : BrisaTec.Util.ProxySelectable<UnityEngine.UI.Dropdown>
    {
    }
}
