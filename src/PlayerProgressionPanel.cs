using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using BrisaTec.Util;


namespace BrisaTec.Ccg {

//---------------------------------------------------------------------------------------------------------------------

public class PlayerProgressionPanel : XPanel {
    // The 5 global panel navigation buttons
    public ToggleGroup TabGroup;                         // group so only one tab is on at a time

    public XToggle MissionsButton;                       // toggle to change to Missions panel
    public XToggle FactionsButton;                       // toggle to change to Faction Missions panel
    public XToggle AchievementsButton;                   // toggle to change to Achievements panel
    public XToggle LevelsButton;                         // toggle to change to Level Rewards panel
    public XToggle MaatButton;                           // toggle to change to Maat's Scales panel
    // Hookups for MainMenu2 Navigation Panels with cues that UI Access events drive to ensure draw ordering
    public XPanel MissionsPanel;                         // the actual panel for Missions
    public XPanel FactionsPanel;                         // the actual panel for Faction Missions
    public XPanel AchievementsPanel;                     // the actual panel for Achievements
    public XPanel LevelsPanel;                           // the actual panel for Level Rewards
    public XPanel MaatPanel;                             // the actual panel for Maat's Scales

    public GameObject MissionsCue;                       // visual indicator of when Missions collection invalid
    public GameObject FactionsCue;                       // visual indicator of when Faction Missions collection invalid
    public GameObject AchievementsCue;                   // visual indicator of when Achievements collection invalid
    public GameObject LevelsCue;                         // visual indicator of when Level Rewards collection invalid
    public GameObject MaatCue;                           // visual indicator of when Maat's Scales collection invalid

    //-----------------------------------------------------------------------------------------------------------------

    public object Param {
        get;
        set;
    }

    //-----------------------------------------------------------------------------------------------------------------

    protected override void Start() {
        base.Start();
        initTabs();
        initCurrentTab();
    }

    //-----------------------------------------------------------------------------------------------------------------

    protected override void OnEnable() {
        base.OnEnable();
        initTabs();
        // Cues are refreshed before initCurrentTab because it picks the default tab from which
        // cues are active.
        UpdateCues();
        initCurrentTab();
    }

    //-----------------------------------------------------------------------------------------------------------------

    void initTabs() {
        // Tabs are built only once; a second build would add duplicate click listeners to the
        // buttons.
        if (tabs.Count == 0) {
            addTab(
                name: "daily", 
                label: "DailyMissionsTitle", 
                button: MissionsButton, 
                panel: MissionsPanel, 
                cue: MissionsCue
            );
            addTab(
                name: "faction", 
                label: "PlayerFactionsPanelTitle", 
                button: FactionsButton, 
                panel: FactionsPanel, 
                cue: FactionsCue
            );
            addTab(
                name: "achievements", 
                label: "AchievementPanelTitle", 
                button: AchievementsButton, 
                panel: AchievementsPanel, 
                cue: AchievementsCue
            );
            addTab(
                name: "levels", 
                label: "Title_LevelRewards", 
                button: LevelsButton, 
                panel: LevelsPanel, 
                cue: LevelsCue
            );
            addTab(
                name: "maat", 
                label: "Title_MaatRewards", 
                button: MaatButton, 
                panel: MaatPanel, 
                cue: MaatCue
            );
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    void initCurrentTab() {
        string current = null;
        // All toggles are cleared first, so setting the chosen one to on raises its change event
        // even if it was already on.
        foreach (TabData tab in tabs) {
            if (XDebug.Verify(tab != null && tab.Button != null, ParamGuard.Instance)) {
                // All tabs start hidden
                tab.Button.isOn = false;
                // Remember the first tab whose cue is showing
                if (current == null && tab.Cue != null && tab.Cue.activeSelf) {
                    current = tab.Name;
                }
            }
        }

        // Param is used once and then cleared. A non-string or empty value opens no tab at all,
        // and it does not fall back to the default.
        if (Param != null) {
            // Specific tab was selected, so activate it
            string param = Param as string;
            if (!string.IsNullOrEmpty(param)) {
                setTab(tab: param, immediate: true);
            }
            Param = null;
        } else {
            // Activate the first tab with a cue, otherwise missions
            setTab(tab: current != null ? current : "daily", immediate: true);
        }
    }

    //-----------------------------------------------------------------------------------------------------------------
    // Turns the cues on and off as triggered by events  
    
    public void UpdateCues() {
        MonoBehaviourUtil.SetGameObjectActive(MissionsCue, MainMenu2.IsInstantiated && MainMenu2.Instance.DailyMissionsHasCue());
        MonoBehaviourUtil.SetGameObjectActive(FactionsCue, MainMenu2.IsInstantiated && MainMenu2.Instance.FactionMissionsHasCue());
        MonoBehaviourUtil.SetGameObjectActive(AchievementsCue, MainMenu2.IsInstantiated && MainMenu2.Instance.AchievementsHasCue());
        MonoBehaviourUtil.SetGameObjectActive(LevelsCue, MainMenu2.IsInstantiated && MainMenu2.Instance.LevelUpRewardsHasCue());
        MonoBehaviourUtil.SetGameObjectActive(MaatCue, MainMenu2.IsInstantiated && MainMenu2.Instance.MaatRewardsHasCue());
    }

    //-----------------------------------------------------------------------------------------------------------------

    void addTab(string name, string label, XToggle button, XPanel panel, GameObject cue) {
        if (XDebug.Verify(button != null && panel != null, ParamGuard.Instance)) {
            TextMeshProUGUI text = GameObjectUtil.GetComponentInChildrenCreateProxies<TextMeshProUGUI>(button.gameObject);
            if (XDebug.Verify(text != null, ParamGuard.Instance)) {
                text.text = Localization.Get(label);
            }
            TabData item = new TabData();
            item.Name = name; 
            item.Button = button;
            item.Panel = panel;
            item.Cue = cue;
            
            tabs.Add(item);
            // Only the switch to on acts, since the toggle group also turns the previous tab off.
            button.onValueChanged.AddListener(delegate(bool value) {
                if (value) {
                    setTab(item, false);
                }
            });
            // By default all panels are shown, some are hidden in initial layout, 
            // here we make sure all panels are actually hidden
            panel.Hide(immediate: true);
            
            if (XDebug.Verify(TabGroup != null, ParamGuard.Instance)) {
                Toggle toggle = button.GetComponent<Toggle>();
                if (XDebug.Verify(toggle != null, ParamGuard.Instance)) {
                    toggle.group = TabGroup;
                }
            }
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    void showTab(TabData tabData, bool immediate) {
        // Panel is null-checked here but not in hideTab; addTab never stores a null panel.
        if (tabData.Panel && !tabData.Panel.IsActive()) {
            tabData.Panel.Show(immediate: immediate);
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    void hideTab(TabData tabData, bool immediate) {
        if (tabData.Panel.IsActive()) {
            tabData.Panel.Hide(immediate: immediate);
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    void setTab(TabData tab, bool immediate) {
        foreach (TabData tabData in tabs) {
            if (tabData == tab) {
                currentTab = tabData.Panel;
                showTab(tabData, immediate);
            } else {
                hideTab(tabData, immediate);
            }
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    void setTab(string tab, bool immediate) {
        TabData tabData = tabs.Find((ii) => String.Compare(tab, ii.Name) == 0);
        if (!XDebug.Verify(tabData != null, "PlayerProgressionPanel - unknown tab: " + tab, ParamGuard.Instance)) {
            return;
        }
        
        if (XDebug.Verify(tabData.Button != null, ParamGuard.Instance)) {
            tabData.Button.isOn = true;
        }
    }

    //-----------------------------------------------------------------------------------------------------------------

    XPanel currentTab;
    List<TabData> tabs = new List<TabData>();

    //-----------------------------------------------------------------------------------------------------------------

    class TabData {
        public string Name;
        public XToggle Button;
        public XPanel Panel;
        public GameObject Cue; 
    }
}

}
