/*
 * Specializes ProxySelectable for XInputField, adding no members.
 */
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class ProxyInputFieldSelectable : BrisaTec.Util.ProxySelectable<BrisaTec.Util.XInputField>
    {
    }
}
