/*
 * Fades an Image between fully transparent and the colour set on it at Awake, and deactivates the
 * object once it has faded out. FadeIn and FadeOut activate it and set a target, and Update lerps
 * toward that target over fadeTime.
 */
using UnityEngine;
using BrisaTec.Util;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class ScreenDarken : MonoBehaviour
  {
    public float fadeTime = 0;

    public void Awake()
    {
      image = transform.GetComponent<Image>();
      image.enabled = true;
      onColor = new Color(image.color.r, image.color.g, image.color.b, image.color.a);
      image.color = new Color(image.color.r, image.color.g, image.color.b, 0);
      gameObject.SetActive(false);
    }

    public void Update()
    {
      if (image.color != endColor)
      {
        // A fadeTime of 0 jumps straight to the end colour.
        float transitionScale = fadeTime > 0.0f ? XMath.Clamp((Time.time - startTime) / fadeTime, 0.0f, 1.0f) : 1.0f;
        image.color = Color.Lerp(startColor, endColor, transitionScale);
        return;
      }

      // Reached only once the fade is complete.
      if (endColor.a == 0)
      {
        gameObject.SetActive(false);
      }
    }

    public void FadeIn()
    {
      gameObject.SetActive(true);

      endColor = onColor;
      startColor = onColor;
      startColor.a = 0;
      // Backdating by the current alpha makes a fade reversed midway continue smoothly. Example:
      // with an on alpha of 1, fadeTime 2 and alpha 0.5, one second remains.
      startTime = Time.time - (image.color.a * fadeTime);
    }

    public void FadeOut()
    {
      gameObject.SetActive(true);

      endColor = onColor;
      endColor.a = 0;
      startColor = onColor;
      startTime = Time.time - ((1-image.color.a) * fadeTime);
    }

    private Image image;
    private Color onColor;
    private Color endColor;
    private Color startColor;
    private float startTime;
  }
}
