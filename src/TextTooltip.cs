/*
 * Shows a text label over a padded nine-slice background, and both parts fade in and out together.
 * Init caches the two fade toggles and applies the text's current alignment. Start calls Init, and
 * the flag lets callers run it earlier without repeating the work. Text changes rebuild the
 * background mesh and reposition both parts, while alignment changes only reposition them.
 */
using System;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
public class TextTooltip : MonoBehaviour
{
	public TypogenicText TypogenicText;
	public NineSliceMesh Background;
	public float BackgroundPadding;

	/// <summary>
	/// Subscribers attach directly to the text toggle's completion event, so Init must have run
	/// first or the toggle is still null.
	/// </summary>
	public event EventHandler<LerpCompleteArgs> OnFade {
		add { TypogenicLerp.OnLerpComplete += value; }
		remove { TypogenicLerp.OnLerpComplete -= value; }
	}

	LerpToggle BackgroundLerp;
	LerpToggle TypogenicLerp;

	bool initialized;
	TTextAlignment alignment;

	void Start()
	{
		Init();
	}

	public void Init()
	{
		if ( initialized == false )
		{
			// The mesh toggle is stored through its LerpToggle base type.
			BackgroundLerp = Background.gameObject.GetComponent<LerpToggleMesh>();
			TypogenicLerp = TypogenicText.GetComponent<LerpToggleTypogenic>();

			alignment = TypogenicText.Alignment;
			// Pushes the starting alignment to the text and places text and background before the
			// first fade.
			onAlignmentChanged();

			initialized = true;
		}
	}

	public void FadeIn()
	{
		TypogenicLerp.IsOn = true;
		BackgroundLerp.IsOn = true;
	}

	public void FadeOut()
	{
		TypogenicLerp.IsOn = false;
		BackgroundLerp.IsOn = false;
	}

	public void RefreshVisuals()
	{
		float textWidth, textHeight;
		// Size is measured after any text change; the mesh is resized before it is repositioned.
		TypogenicText.ComputeTypogenicTextSize(out textWidth, out textHeight);
		updateTextPosition(textHeight, textWidth);
		updateBackgroundSize(textHeight, textWidth);
	}

	public string LocalizedText
	{
		get { return TypogenicText.Text; }
		set
		{
			TypogenicText.Text = value;
			RefreshVisuals();
		}
	}

	public TTextAlignment Alignment
	{
		get { return alignment; }
		set
		{
			// Setting the same alignment does nothing, which skips a size measurement.
			if ( alignment != value ) {
				alignment = value;
				onAlignmentChanged();
			}
		}
	}

	public void Destroy()
	{
		// Handlers added through OnFade are cleared before the object is destroyed.
		TypogenicLerp.ClearOnLerpComplete();
		GameObject.Destroy(gameObject);
	}

	void updateTextPosition(float textWidth, float textHeight)
	{
		switch (alignment)
		{
			case TTextAlignment.Left:
				TypogenicText.transform.localPosition = new Vector3(BackgroundPadding, textHeight / 2, 0);
				break;
			case TTextAlignment.Center:
				TypogenicText.transform.localPosition = new Vector3(0, textHeight / 2, 0);
				break;
			case TTextAlignment.Right:
				TypogenicText.transform.localPosition = new Vector3(-BackgroundPadding, textHeight / 2, 0);
				break;
		}
	}

	void updateBackgroundPosition()
	{
		float textWidth, textHeight;
		TypogenicText.ComputeTypogenicTextSize(out textWidth, out textHeight);
		updateBackgroundPosition(textHeight, textWidth);
	}

	void updateBackgroundPosition(float textWidth, float textHeight)
	{
		// The background sits below the text by half the textHeight argument plus padding, so
		// textHeight 20 and padding 5 give y -15.
		float textY = -textHeight / 2 - BackgroundPadding;

		// Left keeps the background's x at 0. Center shifts it left by half of textWidth plus
		// padding, and Right by the full textWidth plus both paddings. With textWidth 40 and
		// padding 5 that gives -25 and -50.
		switch (alignment)
		{
			case TTextAlignment.Left:
				Background.transform.localPosition = new Vector3(0, textY, 0);
				break;
			case TTextAlignment.Center:
				Background.transform.localPosition = new Vector3(-textWidth / 2 - BackgroundPadding, textY, 0);
				break;
			case TTextAlignment.Right:
				Background.transform.localPosition = new Vector3(-textWidth - (BackgroundPadding * 2), textY, 0);
				break;
		}
	}

	void updateBackgroundSize(float textWidth, float textHeight)
	{
		Background.Width = textWidth + (BackgroundPadding * 2);
		Background.Height = textHeight + (BackgroundPadding * 2);
		// The mesh is regenerated after its dimensions change, then repositioned for the new size.
		Background.CreateMesh();
		updateBackgroundPosition(textWidth, textHeight);
	}

	/// <summary>
	/// The background is not resized here; only RefreshVisuals changes its dimensions.
	/// </summary>
	void onAlignmentChanged()
	{
		TypogenicText.Alignment = alignment;
		float textWidth, textHeight;
		TypogenicText.ComputeTypogenicTextSize(out textWidth, out textHeight);
		updateTextPosition(textHeight, textWidth);
		updateBackgroundPosition(textHeight, textWidth);
	}
}
}
