using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;
using BrisaTec;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Carousel over a list of slugs: each slug sits at a fixed x step along the content and gets
  /// depth, scale and yaw from its distance to the slug centred by the normalized scroll position.
  /// </summary>
  public class SlugScrollView<T> : XScrollView where T : MonoBehaviour, ISlug
  {
    /// <summary>
    /// Holds the list passed to Init itself, so adding, removing or clearing here changes the
    /// caller's list too.
    /// </summary>
    List<T> slugs;

    public float SlugScale = 1f;
    public float Spacing = 0.65f;
    public float CenteringThreshold = 100f;
    public float CenteringVelocity = 600f;
    public float AnimationTime = 0.1f;
    public float EditAnimationTime = 0.25f;

    List<int> hierarchyOrder = new List<int>();
    float viewWidth;
    float contentWidth;
    float slugSpacing = 100;
    int currentIndex = -1;
    float slugScale = 1f;

    public int Current
    {
      get
      {
        return currentIndex;
      }
    }

    public T CurrentSlug
    {
      get
      {
        if (currentIndex < 0 || currentIndex >= slugs.Count)
        {
          return null;
        }
        return slugs[currentIndex];
      }
    }

    public Action OnSelect { get; set; }
    public Action OnCurrentChanged { get; set; }
    public bool AutoSelectOnScroll { get; set; }

    // coroutine to handle single click.  double clicking also generates two single clicks
    Coroutine DelayedSingleClickCoroutine;

    /// <summary>
    /// Animations cancel rather than queue, and each still calls its finish callback when
    /// cancelled, disabled or destroyed, so an end callback is never lost when a new animation
    /// replaces it.
    /// </summary>
    const AnimPath.PathFlags slugAnimPathFlags = AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable | AnimPath.PathFlags.CallFinishOnCancel |
      AnimPath.PathFlags.CallFinishOnAppend | AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable | AnimPath.PathFlags.PositionLocal | AnimPath.PathFlags.RotationLocal;

    /// <summary>
    /// Number of slugs per side at which the "Low" tables are fully blended out; see
    /// getPositionHelper.
    /// </summary>
    static readonly int lo_threshold = 4;


    /// <summary>
    /// configure the contents of this scroll view
    /// </summary>
    /// <param name="slugs"></param>
    public void Init(List<T> slugs)
    {
      // Destroys the game objects of any previous list before taking the new one, and resets the
      // current index to none.
      Clear();
      this.slugs = slugs;
    }


    public void Clear()
    {
      hierarchyOrder.Clear();
      if (slugs != null)
      {
        foreach (T slug in slugs)
        {
          Destroy(slug.gameObject);
        }
        slugs.Clear();
      }
      currentIndex = -1;
    }


    /// <summary>
    /// create a new slug from a prototype
    /// </summary>
    /// <param name="slugPrefab"></param>
    /// <returns></returns>
    T createSlug(T slugPrefab)
    {
      if (!XDebug.Verify(slugPrefab != null))
      {
        return null;
      }

      T slug = Instantiate<T>(slugPrefab, Content.transform);
      if (XDebug.Verify(slug != null))
      {
        slug.transform.localRotation = Quaternion.identity;
      }
      return slug;
    }


    /// <summary>
    /// add a slug prototype to the end of the collection
    /// </summary>
    /// <param name="slugPrefab"></param>
    /// <returns>the slug instance added to the collection</returns>
    public T AddSlug(T slugPrefab)
    {
      T slug = createSlug(slugPrefab);
      slugs.Add(slug);
      return slug;
    }


    public T InsertSlug(T slugPrefab, int index)
    {
      if (!XDebug.Verify(index <= slugs.Count))
      {
        return null;
      }

      T slug = createSlug(slugPrefab);
      slugs.Insert(index, slug);
      // Keeps currentIndex pointing at the same slug after the list shifts right.
      if (currentIndex >= index)
      {
        currentIndex++;
      }

      if (resizeContent())
      {
        onScroll(Vector2.zero, true);
      }
      return slug;
    }


    public void RemoveSlug(int index)
    {
      if (!XDebug.Verify(index >= 0 && index < slugs.Count))
      {
        return;
      }

      T slug = slugs[index];
      slugs.RemoveAt(index);
      Destroy(slug.gameObject);
      // Removing the current slug leaves no current slug until the next scroll picks one.
      if (currentIndex == index)
      {
        currentIndex = -1;
      }
      else if (currentIndex > index)
      {
        currentIndex--;
      }

      if (resizeContent())
      {
        onScroll(Vector2.zero, true);
      }
    }

    public T CopySlug(T slugPrefab, int index, out int newIndex)
    {
      newIndex = -1;
      // Only the upper bound is checked; a negative index reaches the list indexer and throws.
      if (!XDebug.Verify(index < slugs.Count))
      {
        return null;
      }

      T slug = slugs[index];
      T newSlug = createSlug(slugPrefab);
      if (!XDebug.Verify(newSlug != null))
      {
        return null;
      }

      slugs.Insert(index + 1, newSlug);
      newIndex = index + 1;
      // The copy goes right after the source, so only slugs at or past the new position shift.
      if (currentIndex >= newIndex)
      {
        currentIndex++;
      }

      if (resizeContent())
      {
        onScroll(Vector2.zero, true);
      }
      return newSlug;
    }


    /// <summary>
    /// update positions and look of all slugs
    /// </summary>
    /// <returns></returns>
    bool resizeContent()
    {
      // bug out if no slugs to scroll
      if (slugs == null || slugs.Count == 0)
      {
        return false;
      }

      // get the dimensions of the scroll view, bug out if invalid
      RectTransform srt = this.GetComponent<RectTransform>();
      if (!XDebug.Verify(srt != null))
      {
        return false;
      }
      // A zero-sized rect is expected before layout; the last good width is kept and only a width
      // never yet set aborts.
      if (srt.rect.width <= 0 || srt.rect.height <= 0)
      {
        // might not have correct size yet
        if (viewWidth == 0)
        {
          return false;
        }
      }
      else
      {
        viewWidth = XMath.Abs(srt.rect.width);
      }
      // Slug size follows view height, e.g. height 400 and SlugScale 1 gives scale 400, spacing
      // 260 at Spacing 0.65.
      slugScale = Math.Max(srt.rect.height, 1) * SlugScale;

      // contentWidth is what the scrollable area's width should be
      // (i.e. how wide the slugs take altogether)
      slugSpacing = slugScale * Spacing;
      // One view width plus one spacing per extra slug, so normalized positions 0 and 1 centre the
      // first and last slugs; e.g. 5 slugs, view 800, spacing 260 gives 1840.
      contentWidth = viewWidth + slugSpacing * ((slugs.Count > 0) ? slugs.Count - 1 : 0); 
      Content.sizeDelta = new Vector2(contentWidth, Content.sizeDelta.y);

      // scale all the slugs
      foreach (T slug in slugs)
      {
        slug.transform.localScale = new Vector3(slugScale, slugScale, slugScale);
      }

      return true;
    }

    protected override void Start()
    {
      base.Start();

      // done right after starting
      onScroll(Vector2.zero, true);
    }

    /// <summary>
    /// called when our recttransform gets changed
    /// </summary>
    protected override void OnRectTransformDimensionsChange()
    {
      // called "before" starting; ignore
      base.OnRectTransformDimensionsChange();
      if (slugs == null)
      {
        return;
      }

      // check our content component
      if (!XDebug.Verify(Content != null))
      {
        return;
      }

      // update slug dimensions
      if (resizeContent())
      {
        // also have to update their positions, even though nothing has actually changed
        onScroll(Vector2.zero, true);
      }
    }

    public override void Show(bool immediate = false)
    {
      base.Show(immediate);

      // this asserts that the content has valid width etc
      if (resizeContent())
      {
        // also have to update their positions, even though nothing has actually changed
        onScroll(Vector2.zero, immediate);
      }
    }


    /// <summary>
    /// centers the current slug when not scrolling
    /// </summary>
    public override void Update()
    {
      base.Update();
      // calculate stopped; with no current slug (an emptied list) there is nothing to centre
      if (!IsDragging && CenteringThreshold > 0 && CurrentSlug != null)
      {
        // are scrolling pretty slowly??
        if (horizontalNormalizedPosition > 0 && horizontalNormalizedPosition < 1.0f)
        {
          if (Velocity.magnitude <= CenteringThreshold)
          {
            // attempt to scroll to center of what we currently have scrolled to
            float centerPosition = getTargetPosition(currentIndex);
            // Distance to the centred slug in slug units, e.g. position 0.55 against target 0.5
            // with 5 slugs gives 0.25.
            float centerDiff = (horizontalNormalizedPosition - centerPosition) * slugs.Count;

            // only apply centering when we aren't actually with the slugs all centered
            if (Velocity.sqrMagnitude > 0)
            {
              // Pull grows with the square of the distance, keeping the correction gentle near
              // centre.
              float veloc = Mathf.Abs(centerDiff * centerDiff * CenteringVelocity);
              // Kept below CenteringThreshold so the next frame still passes the slow-speed check
              // and centering continues.
              this.Velocity = new Vector2(Mathf.Min((centerDiff < 0) ? -veloc : veloc,
                CenteringThreshold * 0.99f), this.Velocity.y);
            }
          }
        }
      }
    }


    /// <summary>
    /// redraw the scrollview, optionally immediately if requested
    /// </summary>
    /// <param name="immediate"></param>
    public void RefreshSlugs(bool immediate)
    {
      // Forces sortInHierarchy to rebuild the sibling order instead of trusting the old one.
      hierarchyOrder.Clear();
      if (resizeContent())
      {
        onScroll(Vector2.zero, immediate);
      }
    }


    public override void OnEndDrag(PointerEventData data)
    {
      base.OnEndDrag(data);
    }


    void getPositionHelper(int ii, int center, out float dx, out float dz, out float sc, out float dr)
    {
      int offset = XMath.Abs(center - ii);
      // Integer division is intended: with 10 slugs, (10-2)/2 = 4 gives 1, using the full tables;
      // with 4 slugs it gives 0.25, mostly the Low tables.
      float low_scale = XMath.Clamp((float)((slugs.Count - 2) / 2) / (float)lo_threshold, 0, 1);

      // Offsets beyond the table reuse its last x step.
      int offsetx = XMath.Clamp(offset, 0, OffsetsX.Length - 1);
      dx = slugScale * OffsetsX[offsetx];
      if (offset < OffsetsZ.Length)
      {
        if (OffsetsZLow != null && offset < OffsetsZLow.Length)
        {
          dz = XMath.LerpUnclamped(OffsetsZLow[offset], OffsetsZ[offset], low_scale);
        }
        else
        {
          dz = OffsetsZ[offset];
        }
      }
      else
      {
        // Past the table, depth keeps growing by ZTerm per step so farther slugs stay behind
        // nearer ones; e.g. offset 3 with defaults gives 20 + 2*10 = 40.
        dz = OffsetsZ[OffsetsZ.Length - 1] + ((offset - OffsetsZ.Length + 1) * ZTerm);
      }

      if (offset < AnglesY.Length)
      {
        if (AnglesYLow != null && offset < AnglesYLow.Length)
        {
          dr = XMath.LerpUnclamped(AnglesYLow[offset], AnglesY[offset], low_scale);
        }
        else
        {
          dr = AnglesY[offset];
        }
      }
      else
      {
        dr = AnglesY[AnglesY.Length - 1];
      }

      // we could account for any collider on the slug as well, but I don't know if slugs have them
      if (offset < Scales.Length)
      {
        if (ScalesLow != null && offset < ScalesLow.Length)
        {
          sc = XMath.LerpUnclamped(ScalesLow[offset], Scales[offset], low_scale);
        }
        else
        {
          sc = Scales[offset];
        }
      }
      else
      {
        sc = Scales[Scales.Length - 1];
      }
    }


    public float[] OffsetsZLow;
    public float[] ScalesLow;
    public float[] AnglesYLow;


    /// <summary>
    /// calculate the position of the slug based on where we are scrolled
    /// </summary>
    /// <param name="contentRect"></param>
    /// <param name="ii"></param>
    /// <param name="center"></param>
    /// <param name="position"></param>
    /// <param name="scale"></param>
    /// <param name="rotation"></param>
    void getPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Vector3 scale, out Quaternion rotation)
    {
      Vector3 normalPosition, euler;
      // Slug ii's resting x inside the content; the offset from getPositionHelper is mirrored for
      // slugs left of centre.
      float selectX = (viewWidth / 2) + ii * slugSpacing;
      float dx, dz, sc, dr;
      getPositionHelper(ii, center, out dx, out dz, out sc, out dr);

      // depth estimates are 0 for center using calculated dz
      if (ii >= center)
      {
        normalPosition = new Vector3(selectX + dx, 0, dz);
        euler = new Vector3(0, dr, 0);
        scale = new Vector3(slugScale, slugScale, slugScale) * sc;
      }
      else
      {
        normalPosition = new Vector3(selectX + -dx, 0, dz);
        euler = new Vector3(0, -dr, 0);
        scale = new Vector3(slugScale, slugScale, slugScale) * sc;
      }

      // output
      position = normalPosition;
      rotation = Quaternion.Euler(euler);
    }


    /// <summary>
    /// respond to scroll position changed; this is where we animate
    /// slugs to where they're supposed to be for their scroll position
    /// </summary>
    /// <param name="scrollDelta"></param>
    /// <param name="immediate"></param>
    /// <returns></returns>
    protected override bool onScroll(Vector2 scrollDelta, bool immediate)
    {
      // The base class may veto the update; nothing is moved then.
      if (!base.onScroll(scrollDelta, immediate))
      {
        return false;
      }

      // bug out if don't have slugs
      if (slugs == null)
      {
        return false;
      }

      // bug out if not started yet, need our transform to get generated by Start first
      if (!this.HasStarted)
      {
        return false;
      }

      // figure out which one should be centered based on the normalized scroll position
      int centeredSlug = Mathf.Clamp(Mathf.RoundToInt(this.horizontalNormalizedPosition * (slugs.Count - 1)), 0, slugs.Count - 1);

      // update slugs relative to the centered one
      for (int ii = 0; ii < slugs.Count; ii++)
      {
        ISlug islug = slugs[ii];
        getPosition(Content, ii, centeredSlug, out Vector3 pos, out Vector3 scl, out Quaternion rot);
        if (immediate)
        {
          islug.Transform.localPosition = pos;
          islug.Transform.localScale = scl;
          // World rotation is set here while animations use local rotation; the two match only
          // while the content is unrotated.
          islug.Transform.rotation = rot;
        }
        else
        {
          // Only slug 0's animation re-sorts on finish, so sorting runs once per scroll once
          // depths have settled.
          Action endfn = (ii != 0) ? null : (Action)(() => { sortInHierarchy(); });
          AnimPath.Animate(islug.GameObject, pos, rot, scl, AnimationTime, endfn, slugAnimPathFlags);
        }
      }

      if (immediate)
      {
        // Depths are final right away, so sort now instead of waiting for an animation callback.
        sortInHierarchy();
      }

      // play sound if we're changing positions
      if (!immediate && centeredSlug != currentIndex)
      {
        SelectSound?.Play2D();
      }

      // select the centered slug for this scroll position (of those left: a delete whose animation the loop
      // replaced has finished and removed its slug)
      selectSlug(Mathf.Min(centeredSlug, slugs.Count - 1));
      return true;
    }


    void selectSlug(int index)
    {
      // select the centered slug for this scroll position
      int oldIndex = currentIndex;
      currentIndex = index;
      if (currentIndex != oldIndex)
      {
        // When scrolling also selects, the Selected flag moves and OnSelect fires; otherwise only
        // the highlight state moves.
        if (AutoSelectOnScroll)
        {
          if (oldIndex >= 0 && oldIndex < slugs.Count)
          {
            slugs[oldIndex].Selected = false;
          }
          if (currentIndex >= 0 && currentIndex < slugs.Count)
          {
            slugs[currentIndex].Selected = true;
          }

          OnCurrentChanged?.Invoke();
          OnSelect?.Invoke();
        }
        else
        {
          if (oldIndex >= 0 && oldIndex < slugs.Count)
          {
            slugs[oldIndex].State = SlugState.Normal;
          }
          if (currentIndex >= 0 && currentIndex < slugs.Count)
          {
            slugs[currentIndex].State = SlugState.Highlighted;
          }

          OnCurrentChanged?.Invoke();
        }
      }
    }


    // returns the index in our hierarchyOrder that the given slug objIndex should be put into
    // the current hierarchyOrder.
    int findInsertionPoint(int slugIndex)
    {
      for (int ii = hierarchyOrder.Count - 1; ii >= 0; ii--)
      {
        if (slugs[hierarchyOrder[ii]].Transform.localPosition.z >= slugs[slugIndex].Transform.localPosition.z)
        {
          return ii + 1;
        }
      }
      return 0;
    }

    // returns true if the hierarchy order is valid (3D z ordering matches scrollindex)
    bool isHierarchyOrderValid()
    {
      if (hierarchyOrder.Count != slugs.Count)
      {
        return false;
      }
      // Siblings must run from deepest to nearest z, as later siblings draw on top.
      for (int ii = 1; ii < hierarchyOrder.Count; ii++)
      {
        if (slugs[hierarchyOrder[ii - 1]].Transform.localPosition.z < slugs[hierarchyOrder[ii]].Transform.localPosition.z)
        {
          return false;
        }
      }
      return true;
    }


    // sorts the level instances in the game scene so they render in the correct order for their z positions
    void sortInHierarchy()
    {
      // get whether or not its order is different
      if (isHierarchyOrderValid())
      {
        return;
      }

      // rebuild our hierarchyOrder
      hierarchyOrder.Clear();
      for (int objIndex = 0; objIndex < slugs.Count; objIndex++)
      {
        // Insertion sort by descending z; hierarchyOrder[k] is the slug index for sibling k.
        hierarchyOrder.Insert(findInsertionPoint(objIndex), objIndex);
      }

      // update sibling order to match the z ordering
      for (int transIndex = 0; transIndex < hierarchyOrder.Count; transIndex++)
      {
        slugs[hierarchyOrder[transIndex]].Transform.SetSiblingIndex(transIndex);
      }
    }


    void handleSlugClick(T slug, int index, PointerEventData eventData)
    {
      // check for the occasion when there is no coroutine for single click - this happens either if this is the first time this has been clicked past the last
      // decay time period, or if this is the second click in a double click (which we don't want to send to OnPointerClick there)
      if (DelayedSingleClickCoroutine == null)
      {
        // if it's not possible we got a double-click we have to send this to the click handler, but the new click on the next tick. because the click receivers can be
        // anything and expect this to be running in the original ui thread, we have to put the back-to-back click in a coroutine safe to run later
        this.SafeStartSingleCoroutine(ref DelayedSingleClickCoroutine, onSingleClick(index, eventData));
      }
      else
      {
        // if the coroutine exists (being null after it's finished) despite the passed time, it was a double-click
        // (onSingleClick below clears the coroutine when the time expires)
        // reassign the click count to 2
        this.SafeStopCoroutine(ref DelayedSingleClickCoroutine);
        // Reported to the slug as one double click; the pending single click was cancelled and
        // never fires.
        eventData.clickCount = 2;
        slug.OnPointerClick(eventData);
      }
    }


    IEnumerator onSingleClick(int index, PointerEventData eventData)
    {
      // The slug is looked up again by index after the wait, since the list may have changed
      // meanwhile.
      yield return new WaitForSeconds(InputNormalizer.DoublePressTimeSensitivity);

      // the coroutine is finishing, so clear the running handle to it
      DelayedSingleClickCoroutine = null;

      // if we aren't interactable, just bail out before doing anything
      if (!Interactable)
      {
        yield break;
      }

      if (index >= 0 && index < slugs.Count)
      {
        slugs[index].OnPointerClick(eventData);
      }
    }


    /// <summary>
    /// you got clicked
    /// </summary>
    /// <param name="eventData"></param>
    public override void onClick(PointerEventData eventData)
    {
      // Picks the nearest hit that belongs to a slug; clicks on other colliders are ignored.
      RaycastHit[] hits = Physics.RaycastAll(Camera.main.ScreenPointToRay(eventData.position), 1000);

      float nearest = Mathf.Infinity;
      T slug = null;
      foreach (RaycastHit hit in hits)
      {
        T slugTarget = hit.transform.GetComponentInParent<T>();
        if (slugTarget != null && hit.distance < nearest)
        {
          slug = slugTarget;
          nearest = hit.distance;
        }
      }

      if (slug != null)
      {
        int index = slugs.IndexOf(slug);
        if (index >= 0)
        {
          // Only the centred slug takes clicks; clicking another one scrolls it to the centre
          // instead.
          if (index == this.Current)
          {
            handleSlugClick(slug, index, eventData);
          }
          else
          {
            // this scrolls us to the selected slug being convenient
            scrollTo(index, false);
          }
        }
      }
    }


    /// <summary>
    /// use the location of how we're scrolled to center this slug
    /// </summary>
    /// <param name="index"></param>
    void scrollTo(int index, bool immediate)
    {
      if (!XDebug.Verify(index >= 0 && index < slugs.Count))
      {
        return;
      }

      base.ScrollTo(getTargetPosition(index), immediate);
    }


    /// <summary>
    /// bring the given slug into view
    /// </summary>
    /// <param name="index"></param>
    /// <param name="immediate"></param>
    public void ScrollTo(int index, bool immediate)
    {
      if (!XDebug.Verify(index < slugs.Count))
      {
        return;
      }

      scrollTo(index, immediate);
    }


    /// <summary>
    /// select the slug at the given index programmatically
    /// </summary>
    /// <param name="index"></param>
    public void Select(int index)
    {
      selectSlug(index);
    }


    /// <summary>
    /// get the normalized position of the given item
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    float getTargetPosition(int index)
    {
      if (XDebug.Verify(index >= 0 && index < slugs.Count))
      {
        const float portionCentered = 1.0f;
        const float portionOffset = 0.0f;

        if (slugs.Count > 1)
        {
          // 0 plus [minus] sign point index portion
          return XMath.Clamp(portionOffset + ((float)index / (float)(slugs.Count - 1) * portionCentered), 0f, 1f);
        }
        else
        {
          // A single slug sits at mid-range.
          return 0.5f;
        }
      }

      return 0f;
    }


    /// <summary>
    /// immediately snap scroll to the given index
    /// </summary>
    /// <param name="index"></param>
    public void SnapTo(int index)
    {
      // Skipped until resizeContent has measured a size, since snapping against a zero width has
      // no meaning.
      if (XDebug.Verify(index >= 0 && index < slugs.Count) && viewWidth > 0 && contentWidth > 0)
      {
        // Passes -1 for the vertical component.
        base.SnapTo(new Vector2(getTargetPosition(index), -1));
      }
    }


    void getNewEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
    {
      Vector3 normalPosition, euler;
      float selectX = (viewWidth / 2) + ii * slugSpacing;

      // depth estimates are 0 for center using calculated dz
      if (ii == center)
      {
        normalPosition = new Vector3(selectX, 0, 0);
        euler = new Vector3(0, 0, 0);
      }
      else if (ii < center)
      {
        // Non-centred slugs fly one view width out to their side, pushed back and turned away.
        normalPosition = new Vector3(selectX - viewWidth, 0, 170);
        euler = new Vector3(0, -135, 0);
      }
      else
      {
        normalPosition = new Vector3(selectX + viewWidth, 0, 170);
        euler = new Vector3(0, 135, 0);
      }

      // output
      position = normalPosition;
      rotation = Quaternion.Euler(euler);
    }


    public float[] OffsetsX = new float[] { 0, 0.1f, 0.2f, 0.3f, 0.4f };
    public float[] OffsetsZ = new float[] { -10, 20 };
    public float ZTerm = 10;
    public float[] Scales = new float[] { 1, 0.8f, 0.75f, 0.715f, 0.7f };
    public float[] AnglesY = new float[] { 0, 5 };


    public void DoNewAnimation(int index, Action endfn)
    {
      XDebug.Log("DoNewAnimation: {0}", index);
      for (int ii = 0; ii < slugs.Count; ii++)
      {
        T slug = slugs[ii];
        getNewEndPosition(this.Content, ii, index, out Vector3 pos, out Quaternion rot);
        // Only slug 0 carries the end callback, so it runs once per animation.
        Action fn = (ii != 0) ? null : endfn;
        AnimPath.Animate(slug.GameObject, pos, rot, EditAnimationTime, fn, slugAnimPathFlags);
      }
    }


    void getCopyEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
    {
      Vector3 normalPosition, euler;
      float selectX = (viewWidth / 2) + ii * slugSpacing;

      // depth estimates are 0 for center using calculated dz
      if (ii == center)
      {
        // The source slides one place left and back, making room for its copy at the centre.
        normalPosition = new Vector3(selectX - slugSpacing, 0, 170);
        euler = new Vector3(0, -55, 0);
      }
      else if (ii == center + 1)
      {
        // The new copy at index+1 lands at the source's old spot, in front of the others.
        normalPosition = new Vector3(selectX - slugSpacing, 0, -60);
        euler = new Vector3(0, 0, 0);
      }
      else if (ii < center)
      {
        normalPosition = new Vector3(selectX - viewWidth, 0, 170);
        euler = new Vector3(0, -135, 0);
      }
      else
      {
        normalPosition = new Vector3(selectX + viewWidth, 0, 170);
        euler = new Vector3(0, 135, 0);
      }

      // output
      position = normalPosition;
      rotation = Quaternion.Euler(euler);
    }


    public void DoCopyAnimation(int index, Action endfn)
    {
      for (int ii = 0; ii < slugs.Count; ii++)
      {
        T slug = slugs[ii];
        getCopyEndPosition(this.Content, ii, index, out Vector3 pos, out Quaternion rot);
        Action nn = (ii == 0) ? endfn : null;
        AnimPath.Animate(slug.GameObject, pos, rot, EditAnimationTime, nn, slugAnimPathFlags);
      }
    }


    void getEditEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
    {
      Vector3 normalPosition, euler;
      float selectX = (viewWidth / 2) + ii * slugSpacing;

      // depth estimates are 0 for center using calculated dz
      if (ii == center)
      {
        normalPosition = new Vector3(selectX, 0, -10);
        euler = new Vector3(0, 0, 0);
      }
      else if (ii < center)
      {
        normalPosition = new Vector3(selectX - viewWidth, 0, 170);
        euler = new Vector3(0, -135, 0);
      }
      else
      {
        normalPosition = new Vector3(selectX + viewWidth, 0, 170);
        euler = new Vector3(0, 135, 0);
      }

      // output
      position = normalPosition;
      rotation = Quaternion.Euler(euler);
    }


    public void DoEditAnimation(int index, Action endfn)
    {
      for (int ii = 0; ii < slugs.Count; ii++)
      {
        T slug = slugs[ii];
        getEditEndPosition(this.Content, ii, index, out Vector3 pos, out Quaternion rot);
        Action nn = (ii == 0) ? endfn : null;
        AnimPath.Animate(slug.GameObject, pos, rot, EditAnimationTime, nn, slugAnimPathFlags);
      }
    }


    void getDeleteEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
    {
      Vector3 normalPosition, euler;
      float selectX = (viewWidth / 2) + ii * slugSpacing;

      // depth estimates are 0 for center using calculated dz
      if (ii == center)
      {
        // The deleted slug sinks far back and flips over.
        normalPosition = new Vector3(selectX, 0, 800);
        euler = new Vector3(180, 0, 0);
      }
      else if (ii < center)
      {
        normalPosition = new Vector3(selectX - viewWidth, 0, 170);
        euler = new Vector3(0, -135, 0);
      }
      else
      {
        normalPosition = new Vector3(selectX + viewWidth, 0, 170);
        euler = new Vector3(0, 135, 0);
      }

      // output
      position = normalPosition;
      rotation = Quaternion.Euler(euler);
    }


    public void DoDeleteAnimation(int index, Action endfn)
    {
      for (int ii = 0; ii < slugs.Count; ii++)
      {
        T slug = slugs[ii];
        getDeleteEndPosition(this.Content, ii, index, out Vector3 pos, out Quaternion rot);
        // Unlike the other animations, endfn is called without a null check, so it must not be
        // null here.
        Action nn = (ii == 0) ? (() => { endfn(); }) : (Action)null;
        AnimPath.Animate(slug.GameObject, pos, rot, EditAnimationTime, nn, slugAnimPathFlags);
      }
    }


    public void FinishDeleteAnimation(int index, Action endfn)
    {
      // The caller supplies the new current index after removal; it is used as the centre for the
      // layout.
      currentIndex = index;
      // update slug dimensions
      resizeContent();

      // also have to update their positions, even though nothing has actually changed
      if (slugs.Count > 0)
      {
        for (int ii = 0; ii < slugs.Count; ii++)
        {
          T slug = slugs[ii];
          getPosition(this.Content, ii, currentIndex, out Vector3 pos1, out Vector3 dim, out Quaternion rot);
          Action endfunc = ii == 0 ? (() => { endfn(); }) : (Action)null;
          AnimPath.Animate(slug.GameObject, pos1, rot, dim, EditAnimationTime, endfunc, slugAnimPathFlags);
        }
      }
      else
      {
        // With no slugs left there is no animation to carry the callback, so it is called
        // directly.
        endfn?.Invoke();
      }
    }


    void getHideEndPosition(RectTransform contentRect, int ii, int center, out Vector3 position, out Quaternion rotation)
    {
      Vector3 normalPosition, euler = Vector3.zero;
      float selectX = (viewWidth / 2) + ii * slugSpacing;

      // The current slug goes out to the left with the slugs before it.
      if (ii <= center)
      {
        normalPosition = new Vector3(selectX - viewWidth, 0, 170);
        euler = new Vector3(0, 45, 0);
      }
      else
      {
        normalPosition = new Vector3(selectX + viewWidth, 0, 170);
        euler = new Vector3(0, -45, 0);
      }

      // output
      position = normalPosition;
      rotation = Quaternion.Euler(euler);
    }


    public void DoHideAnimation(float animTime, Action endfn)
    {
      // moving any more just causes this to appear to hitch
      StopMovement();

      for (int ii = 0; ii < slugs.Count; ii++)
      {
        T slug = slugs[ii];
        getHideEndPosition(this.Content, ii, this.Current, out Vector3 pos, out Quaternion rot);
        AnimPath.Animate(slug.GameObject, pos, rot, animTime, (ii == 0) ? endfn : null, slugAnimPathFlags);
      }
    }
  }
}
