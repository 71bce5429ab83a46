/*
 * Finds which character of a log entry's text lies under a click. Start caches the parent Canvas,
 * and each click passes the pointer event to generateTextInfo. That method maps the screen point
 * into the Text's local space, scales the text generator's cached vertices back to local units,
 * and tests each character quad. It returns the hit character index, or -1 when a guard fails or
 * nothing is hit.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class SocialLogEntry : XPanel, IPointerUpHandler, IPointerDownHandler, IPointerClickHandler
  {
    public UnityEngine.UI.Text Text;
    public UnityEngine.UI.Image Icon;
    public UnityEngine.UI.Button Button;
    public Color PlayerNameColor = Color.white;
    private Canvas Canvas { get; set; }
    public SocialNotify Type { get; set; }
    public ulong Ticket { get; set; }

    protected override void Awake()
    {
      base.Awake();
      gameObject.SetActive(true);
    }

    protected override void Start()
    {
      base.Start();
      // Cached here rather than in Awake; until it is set, generateTextInfo fails its guard and
      // returns -1.
      Canvas = GetComponentInParent<Canvas>();
    }

    public void OnPointerDown(PointerEventData eventData)
    {

    }

    public void OnPointerUp(PointerEventData eventData)
    {
    }

    public void OnPointerClick(PointerEventData eventData)
    {
      if (XDebug.Verify(Text != null) == true)
      {
        generateTextInfo(eventData);
      }
    }

    private int generateTextInfo(PointerEventData eventData)
    {
      if (XDebug.Verify(Canvas != null && Text != null && Text.text != null && Canvas.scaleFactor > 0.01f) == false ||
          Text.text.Length <= 0)
      {
        return -1;
      }

      Vector2 localPos;
      if (RectTransformUtility.ScreenPointToLocalPointInRectangle(Text.rectTransform, eventData.position, eventData.pressEventCamera, out localPos) == false)
      {
        return -1;
      }
      // The rect size in pixels, so the generation settings carry the canvas scale factor.
      Vector2 size = new Vector2(Text.rectTransform.rect.width * Canvas.scaleFactor, Text.rectTransform.rect.height * Canvas.scaleFactor);

      var setting = Text.GetGenerationSettings(size);
      if (XDebug.Verify(setting.scaleFactor > float.Epsilon) == false)
      {
        return -1;
      }

      // With a scale factor of 2, scale is 0.5, turning pixel vertex positions back into local
      // rect units.
      var scale = 1f / setting.scaleFactor;

      var verts = Text.cachedTextGenerator.verts;
      if (XDebug.Verify((verts != null && verts.Count > 0)) == false)
      {
        return -1;
      }

      int hitIndex = -1;
      var min = new Vector2(float.MaxValue, float.MaxValue);
      var max = new Vector2(float.MinValue, float.MinValue);

      // Each character owns four vertices, so the loop stops at whichever runs out first:
      // characters or quads.
      for (int i = 0; i < Text.text.Length && i < verts.Count / 4; ++i)
      {
        // A quad whose first and third vertices coincide has no area and cannot be hit.
        if (verts[i * 4].position == verts[i * 4 + 2].position)
          continue;
        //QUAD

        Vector3 leftUp = verts[i * 4].position * scale;
        Vector3 rightDown = verts[i * 4 + 2].position * scale;

        //쿼드 좌표 얻기
        min.x = XMath.Min(leftUp.x, min.x);
        min.y = XMath.Min(rightDown.y, min.y);
        max.x = XMath.Max(rightDown.x, max.x);
        max.y = XMath.Max(leftUp.y, max.y);

        //쿼드 좌표 안에 마우스가 있을 때
        if (localPos.x >= leftUp.x && localPos.x <= rightDown.x && localPos.y >= rightDown.y && localPos.y <= leftUp.y)
        {
          // A later matching quad overwrites an earlier one, so the last hit wins.
          hitIndex = i;
        }
      }
      return hitIndex;
    }
  }
}
