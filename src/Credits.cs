/*
 * Runs a looping credits sequence on one panel. Show turns the object on, builds the page list
 * once and starts a single coroutine. In each round, getNextPage picks the next page, wrapping to
 * the start and skipping pages whose display predicate says no. The coroutine then sets the
 * localized title and the name labels, switches sub-panels, fades in through XPanelFade, lingers
 * and fades out. Hide stops the loop and fades out before turning the object off. init must run
 * before runCredits, because it fetches the fade component.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using BrisaTec.Util;

using System;

// 
// This panel is an enhanced version of a breath scene.  It runs a configurable "Credits",
// showing text page by page on a particular screen.  When subpanels are defined, the subpanel
// is switched when that page is shown.  If the subpanel is null, it keeps the previous panel.
// So a page should either dfine a subpanel, or just be text for the previous subpanel.
//

namespace BrisaTec.Ccg
{
public class Credits : XPanel
{
	public  Text   Title;
	public  Text[] Names;
	public  GameObject Logo;

    /// <summary>
    /// Wait used whenever the next index is lower than the current one. That covers the very first
    /// page and every wrap back to page 0.
    /// </summary>
    public const float InitialAttack = 15.0f;
    /// <summary>
    /// Used when a page's Linger is zero or negative.
    /// </summary>
    public const float  DefaultLinger = 4.0f;
    public const float  ArtistLinger  = 3.0f;
    public const float  ThanksLinger  = 2.5f;
    /// <summary>
    /// Pause before every page that does not start a new cycle.
    /// </summary>
    public const float  Rest = 1.0f;
    /// <summary>
    /// Used when a page's FadeTo is negative, as the text-only Page constructor sets it.
    /// </summary>
    public const float DefaultFade = 0.5f;

    // Give one or more people some credit for having helped make the game.
    // linger is how long it displays on the page.
    // fadeto is how long it take to go from fully faded (0.0) to fully there (1.0, a.k.a. full alpha)
	List<Page> Pages;

	/// <summary>
	/// Non-null while the loop runs; Show checks it so that a second loop is never started.
	/// </summary>
	Coroutine runCreditsCoroutine;
	/// <summary>
	/// Index of the last page shown. It starts at Pages.Count, so the first getNextPage wraps to 0.
	/// </summary>
	int pageIndex;

	XPanelFade fade;
    
    /// <summary>
    /// Sub-panels taken from pages in the order they are added; the loop switches on only the
    /// current page's one.
    /// </summary>
    List<GameObject> SubPanels = new List<GameObject>();

    /// <summary>
    /// The fade component is fetched on every call, but the pages are built only once, because
    /// Pages stays non-null afterward. Later Show calls therefore continue from the last page index
    /// instead of page 0.
    /// </summary>
    private void init()
    {
		fade = GetComponent<XPanelFade>();
		if (Pages == null)
        {
			Pages = new List<Page>();
			// This page passes the Logo as its sub-panel and no names, so it shows the logo with
			// every name label blank.
			addPage(new Page("Created by", Logo, 4.0f, DefaultFade));
			addPage(new Page("Programming", 4.0f, "Alden Royce", "Corin Vale"));
			addPage(new Page("Programming", 4.0f, "Darby Quill", "Elian Forde"));
			addPage(new Page("Art",         4.0f, "Kestrel", "Milo Thorne", "Nico Farrow"));
			addPage(new Page("Game Design", 4.0f, "Oren Blythe", "Pell Ashby"));
		    addPage(new Page("Community",   4.0f, "Quinn Harlow", "Reed 'spark' Calloway"));
			addPage(new Page("Sound",       4.0f, "Northwind Sonics Co.", "Soren Whitlock"));
			addPage(new Page("Sound",       4.0f, "Tobin Marsh", "Ulla Brenner"));
            addPage(new Page("Music by",    4.0f, "Victor Lane HALE"));
			addPage(new Page("Featuring Art by", 3.0f, "BENNO Sarkis", "Calvin D Roe", "Dana Pryor"));
			addPage(new Page("Featuring Art by", 3.0f, "Emile VASKOV", "Felix Tanaro", "Gustavo Riverane"));
			addPage(new Page("Featuring Art by", 3.0f, "Hollis Dorne", "Iman Setyo", "Juna Pradipta"));
			addPage(new Page("Featuring Art by", 3.0f, "Kellan ZHO", "Lowell Kent"));
			addPage(new Page("Featuring Art by", 3.0f, "MIROSLAV Tenko", "Norah Vint"));
			addPage(new Page("Featuring Art by", 3.0f, "ORSON Belloc", "Piers Halloway", "Rowan KINGSLEY"));
			addPage(new Page("Featuring Art by", 3.0f, "Silas Moor", "Tate Ellery", "Umar Wirabuana"));
			addPage(new Page("Featuring Art by", 3.0f, "Vicente Oliva", "Kestrel"));
			addPage(new Page("Featuring Art by", 3.0f, "Wren Lau", "Yelena Sorova"));
			addPage(new Page("Featuring Art by", 3.0f, "ZANE Corvo", "Abel Crane", "Bruno VELARDE"));
			addPage(new Page("Featuring Art by", 3.0f, "Cassius Holt", "Dorian Pike", "Ezra PHAM"));
			addPage(new Page("Featuring Art by", 3.0f, "Kiet Somchai", "Tiago Moura", "Gil Barrow"));
			addPage(new Page("Featuring Art by", 3.0f, "Hugo Lenz", "Ivy PARK", "Jonas Wirawan"));
			addPage(new Page("Featuring Art by", 3.0f, "Kemal Hadiwan", "Lana Sari", "Mira Kusuma"));
			addPage(new Page("Featuring Art by", 3.0f, "Nils Aaltonen", "Oleg Varin", "WeiLun Tao"));
			addPage(new Page("Featuring Art by", 3.0f, "Quentin Ashgrove", "Radek Nowin", "Santiago Ferro"));
			addPage(new Page("Featuring Art by", 3.0f, "Teddy Rhee", "Ulrich Hartono"));
			addPage(new Page("Featuring Art by", 3.0f, "Vahid Karimi", "Wera Orlova"));
			addPage(new Page("Featuring Art by", 3.0f, "Xander Bloom", "Yorick Bäumer", "Zdeněk Horák"));
			addPage(new Page("Featuring Art by", 3.0f, "HaoRan Xu", "Bima Lim"));
			addPage(new Page("Featuring Art by", 3.0f, "Caio Mendes", "REN Matsuoka", "and Seoyun Bae"));
			addPage(new Page("Voiced by",        3.0f, "HAZEL Fong", "Drew Palmer", "Marco DELACRUZ"));
			addPage(new Page("Voiced by",        3.0f, "Fiona Hartley", "Tessa LO", "Grant Ellison"));
			addPage(new Page("Special thanks to", ThanksLinger, "Leon Marcott", "Hank Stiller", "Otto Brenning"));
			addPage(new Page("Special thanks to", ThanksLinger, "Karl Brenning", "Dale Whitaker", "Emberwolf_example"));
			addPage(new Page("Game Babies", ThanksLinger, "Comet Vale", "Lenka Horáková"));
			addPage(new Page("In Memory of", 4.0f, "Elise Royce", "Marian Ashby", "Harold Farrow"));
			addPage(new Page("In Memory of", 4.0f, "Pip", "Biscuit"));
			addPage(new Page("In Memory of", 4.0f, "Nox", "Taro"));
			
            pageIndex = Pages.Count;
        }
    }

	private void addPage(Page page)
    {
		Pages.Add(page);
		if (page.SubPanel != null)
        {
			SubPanels.Add(page.SubPanel);
        }
    }

	protected override void Start()
    {
		base.Start();
	}

	protected override void OnDestroy()
    {
		base.OnDestroy();
		this.SafeStopCoroutine(ref runCreditsCoroutine);
	}
	
	IEnumerator runCredits()
    {
		// Without a fade component or title label, the loop exits at once and nothing is shown.
		if (!XDebug.Verify(fade != null && Title != null))
        {
			yield break;
        }

		// Starting fully transparent lets the first page fade in from nothing.
		fade.Alpha = 0.0f;

		for (;;)
        {
			int next = getNextPage(pageIndex);

			//
			// The first wait is longer to let the attack animation start and such
			//
			float beforeWait = pageIndex > next ? InitialAttack : Rest;
			pageIndex = next;

			yield return new WaitForSeconds(beforeWait);

			Page page = Pages[pageIndex];

			Title.text = Localization.Get(page.Title);

			// The current page's sub-panel is switched on and every other one off. A page without
			// a sub-panel therefore switches all of them off.
			foreach (GameObject panel in SubPanels)
				panel.SetGameObjectActive(panel == page.SubPanel);

			// There must be a label slot for each of the page's names, or the labels keep their
			// previous text. Extra slots are blanked: three labels and a two-name page leave the
			// third label empty.
			if (XDebug.Verify(Names.Length >= page.Names.Length))
			{
				for (int i = 0; i < Names.Length; i++)
				{
					Names[i].text = i < page.Names.Length ? page.Names[i] : "";
				}
			}

			// A negative FadeTo means the default applies, so text pages, which use -1, fade over
			// 0.5 s, while a FadeTo of 0 fades instantly.
			float fadeTime = page.FadeTo < 0.0f ? DefaultFade : page.FadeTo;

			fade.FadeTo(1.0f, 0.0f, fadeTime);

			yield return new WaitForSeconds(fadeTime);

			// For a 3.0 page the timing is 0.5 s fade-in, 3 s linger and 0.5 s fade-out, plus the
			// next page's 1.0 s Rest, about 5 s per page.
			float linger = page.Linger <= 0.0f ? DefaultLinger : page.Linger;

			yield return new WaitForSeconds(linger);

			fade.FadeTo(0.0f, 1.0f, fadeTime);

			yield return new WaitForSeconds(fadeTime);

			// The page's own sub-panel is switched off only after its fade-out has finished.
			if (page.SubPanel != null)
				page.SubPanel.SetGameObjectActive(false);
		}
	}
	
	/// <summary>
	/// Always advances at least one step, wrapping past the end to 0, and skips pages whose
	/// FnDisplay returns false. A page without FnDisplay always counts. At least one page must be
	/// able to display, or the loop never ends.
	/// </summary>
	private int getNextPage(int cur)
    {
		Page page;

		do
        {
			cur++;
			if (cur >= Pages.Count)
            {
				cur = 0;
			}
			page = Pages[cur];
		}
        while (page.FnDisplay != null && !page.FnDisplay());

		return cur;
	}

    /// <summary>
    /// Does nothing while the loop is already running; immediate is not used.
    /// </summary>
    public override void Show(bool immediate)
    {
		if (runCreditsCoroutine == null)
		{
			this.SetGameObjectActive(true);
	        init();
            this.SafeStartSingleCoroutine(ref runCreditsCoroutine, runCredits());
        }
    }
    
    /// <summary>
    /// immediate is not used. Without a fade component the object turns off at once; otherwise it
    /// turns off after a DefaultFade fade-out.
    /// </summary>
    public override void Hide(bool immediate)
    {
		this.SafeStopCoroutine(ref runCreditsCoroutine);

        if (fade == null)
        {
	        this.SetGameObjectActive(false);
			return;
        }

		fade.FadeTo(0.0f, 1.0f, DefaultFade, () => this.SetGameObjectActive(false));
    }

	/// <summary>
	/// One credits screen: a title key that is localized when shown, the name lines, an optional
	/// sub-panel, timing values and an optional display predicate.
	/// </summary>
	private class Page
    {
		public string   Title;
		public string[] Names;
		public GameObject SubPanel;

		public float	Linger;
        public float    FadeTo;
        public Func<bool> FnDisplay;
		
		/// <summary>
		/// Text-only page: it has no sub-panel, and FadeTo is -1, so the default fade applies.
		/// </summary>
		public Page(string title, float linger, params string[] args)
		{
			Title = title;
			Names = args;
			Linger = linger;
			SubPanel = null;
			FadeTo = -1.0f;
		}

		/// <summary>
		/// Page with a sub-panel and an explicit fade time.
		/// </summary>
		public Page(string title, GameObject subPanel, float linger, float fadeTo, params string[] args)
        {
			Title = title;
			Names = args;
			Linger = linger;
            FadeTo = fadeTo;
			SubPanel = subPanel;
		}
    }
}
}
