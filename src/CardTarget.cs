using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
/// <summary>
/// Holds at most one card at this transform's spot. Logical, selection and placeholder calls are
/// no-ops or return "not found".
/// </summary>
public class CardTarget : MonoBehaviour, ICardContainer {

	private BaseCard card;

	public BaseCard Card { get { return card; } }


	// ICardContainer interface begin


	/// <summary>
	/// Adds and sets logical parent after card has been placed already.
	/// </summary>
	/// <param name="card">Card.</param>
	public void AddLogical(BaseCard card) {
	}


	/// <summary>
	/// Removes the logical parent from the card.
	/// </summary>
	/// <param name="card">Card.</param>
	public void RemoveLogical(BaseCard card) {
	}

	/// <summary>
	/// Displays targeting selection for a card.
	/// </summary>
	/// <param name="card">card being targeted</param>
	/// <param name="selector">board that did the selection</param>
	public void Select(BaseCard card, SelectionController selector)
	{
	}


	/// <summary>
	/// Dehighlights a card to indicate it is no longer actively being targeted.
	/// </summary>
	/// <param name="card">card being untargeted</param>
	/// <param name="selector">board that did the selection</param>
	public void Unselect(BaseCard card, SelectionController selector)
	{
	}


	/// <summary>
	/// Selects next card.
	/// </summary>
	/// <returns><c>true</c>, if next was selected, <c>false</c> otherwise.</returns>
	/// <param name="dir">dir -1 or 1</param>
	public bool SelectNext(int dir)
	{
		return false;
	}

	/// <summary>
	/// Unzooms the specified card.
	/// </summary>
	/// <param name="card">Card.</param>
	public void Unzoom(BaseCard card)
	{
		XDebug.LogError("Unzoom() not implemented for CardTarget");
	}


	/// <summary>
	/// Gets the placeholder parent transform.
	/// NULL if the container is not a physical board (like a popup).
	/// </summary>
	/// <value>The placeholder parent transform.</value>
	public Transform PlaceholderParent{ get{ return this.transform; } }


	/// <summary>
	/// Adds a card visual to the cardboard.
	/// </summary>
	/// <param name="card">Card.</param>
	/// <param name="index">Index to add at, put at end if out of range (placeholders not included!)</param>
	public void AddVisual(BaseCard card, int index)
	{
		card.transform.SetParent(this.transform);
		// The single slot is overwritten and index is ignored, so a second AddVisual replaces the
		// first card without reparenting it.
		this.card = card;
	}


	/// <summary>
	/// Removes a card visual from the cardboard.
	/// </summary>
	/// <param name="card">Card.</param>
	public void RemoveVisual(BaseCard card)
	{
		card.transform.SetParent(null);
		// Clears the slot whichever card is passed in.
		this.card = null;
	}


	/// <summary>
	/// Gets the local cardboard coordinates for a given card.
	/// </summary>
	/// <param name="card">Card.</param>
	/// <param name="pos">Position.</param>
	/// <param name="rot">Rotation.</param>
	/// <param name="sca">Scale.</param>
	public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
	{
		pos = this.transform.position;
		rot = this.transform.rotation;
		// World position and rotation are returned, and the scale is always one.
		sca = Vector3.one;
	}


	/// <summary>
	/// Gets local cardboard coordinates for a placeholder.
	/// </summary>
	/// <param name="placeholder">Placeholder.</param>
	/// <param name="pos">Position.</param>
	/// <param name="rot">Rotation.</param>
	/// <param name="sca">Scale.</param>
	public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
	{
		// Placeholders are not expected here; the call flags it and then falls back to the
		// placeholder's card.
		XDebug.Verify(false);

		GetCardPosition(placeholder.card, out pos, out rot, out sca);
	}

	/// <summary>
	/// Logical index of a card (See CardList.LogicalIndex()).
	/// </summary>
	/// <returns>The index.</returns>
	/// <param name="card">Card.</param>
	public int LogicalIndex(BaseCard card)
	{
		return -1;
	}


	/// <summary>
	/// Visual index of a card (See CardList.Index()).
	/// </summary>
	/// <returns>The index.</returns>
	/// <param name="card">Card.</param>
	public int VisualIndex(BaseCard card)
	{
		// The only card present is at index 0; any other card gives -1.
		return Card == card ? 0 : -1;
	}

	// ICardContainer interface end

}

} // namespace BrisaTec.Ccg
