/*
 * Panel type that adds one button reference to XPanel.
 */
namespace BrisaTec.Ccg
{
    public class DeclineActionPanel : BrisaTec.Util.XPanel
    {
        public ProxyButton Button;
    }
}
