/*
 * Scales this RectTransform by the parent's height over referenceHeight, capped at maxScale. It
 * then sets sizeDelta to the parent's size divided by that scale. It recomputes in Start and every
 * Update, also in edit mode, and re-reads the parent when the transform is reparented.
 */
namespace BrisaTec.Ccg
{
	using UnityEngine;
	using UnityEngine.EventSystems;
	
	[ExecuteInEditMode]
	public class ButtonScaler : UIBehaviour 
	{
		RectTransform rectTransform;
		RectTransform parentRectTransform;
		public float maxScale = 0.66f;
		
		public float referenceHeight = 96f;
		
		protected override void Awake()
		{
			base.Awake();
			
		}
		
		protected override void Start()
		{
			base.Start();
			
			if (transform.parent != null) 
			{
				parentRectTransform = transform.parent.GetComponent<RectTransform>();
			}
			
			rectTransform = GetComponent<RectTransform>();
			UpdateScale();
		}
		
		void Update()
		{
			UpdateScale();
		}
		
		void UpdateScale()
		{
			if (parentRectTransform != null)
            {
                Rect rect = parentRectTransform.rect;
				// Example: a 240 × 48 parent with referenceHeight 96 gives scale 0.5, under the
				// 0.66 cap, so sizeDelta becomes 480 × 96.
				float scale = referenceHeight != 0 ? rect.height / referenceHeight : 0;
                scale = Mathf.Clamp(scale, 0, maxScale);
                // A zero scale, from a zero referenceHeight or a zero-height parent, yields a zero
                // size instead of dividing by zero.
                float width = scale != 0 ? rect.width / scale : 0;
                float height = scale != 0 ? rect.height / scale : 0;
				
				if (!Mathf.Approximately(scale, rectTransform.localScale.y))
				{
					rectTransform.localScale = new Vector3(scale, scale, rectTransform.localScale.z);
				}
				
				if (!Mathf.Approximately(width, rectTransform.sizeDelta.x) || !Mathf.Approximately(height, rectTransform.sizeDelta.y))
				{
					rectTransform.sizeDelta = new Vector2(width, height);
				}
			}
		}
		
		protected override void OnRectTransformDimensionsChange()
		{
			base.OnRectTransformDimensionsChange();
		}
		
		protected override void OnTransformParentChanged()
		{
			base.OnTransformParentChanged();
			if (transform.parent != null) 
			{
				parentRectTransform = transform.parent.GetComponent<RectTransform>();
			}
			else
            {
				parentRectTransform = null;
			}
		}
	}
}
