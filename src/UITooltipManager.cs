/*
 * Concrete TooltipManager for UITooltip, with no members of its own.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

	public class UITooltipManager : TooltipManager<UITooltip>
	{
	}
}
