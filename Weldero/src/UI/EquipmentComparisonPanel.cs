/*
 * Builds and redraws a three-tab comparison window for one candidate item and an optional
 * reference item, all read from an EquipmentComparisonModel. Show sizes and scales the window from
 * its parent, then rebuilds every child of the scroll content through BuildContent, which calls
 * Overview, Explained or Exact for the selected tab. SelectTab rebuilds the same way without
 * resizing. A full rebuild is skipped when a text fingerprint of the model, the language, the
 * sizes and the scale all match the last draw. Rows made by NumericRow are gathered per row name
 * during a build and widened into aligned columns at its end, while Animate polls for parent
 * resizes and redraws through Show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Weldero.Core;
using Weldero.Items;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Weldero.UI {
    /// <summary>
    /// Owns its root object, which Dispose destroys. The last model, language, tab and pin state
    /// are kept between calls, so SelectTab and Animate work from whatever Show last stored.
    /// </summary>
    public sealed class EquipmentComparisonPanel : IDisposable {
        /// <summary>
        /// Tint for stats and parameter changes judged better; Worse is used for the opposite
        /// direction.
        /// </summary>
        private static readonly Color Better = new(0.59f, 0.85f, 0.65f);
        private static readonly Color Worse = new(0.98f, 0.62f, 0.51f);
        private readonly Button[] _tabs = new Button[3];
        private readonly RectTransform _parent, _content;
        private readonly TextMeshProUGUI _title, _subtitle, _footer;
        private readonly Button _close, _pin, _unpin;
        /// <summary>
        /// Starts empty, so the first Show can never match a computed fingerprint, which always
        /// contains at least the language flag.
        /// </summary>
        private string _fingerprint = "";
        /// <summary>
        /// Cell layouts of every NumericRow built in the current pass, keyed by row name.
        /// AlignNumericColumns reads it, and BuildContent clears it first.
        /// </summary>
        private readonly Dictionary<string, List<LayoutElement[]>> _numericRows = new();
        private EquipmentComparisonModel _model;
        private bool _german, _pinned;
        /// <summary>
        /// Selected tab, 0 to 2. Show never resets it, so reopening the panel keeps the last tab.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Size, scale and parent size of the last full draw, which Show and Animate compare
        /// against to decide whether to rebuild. A zero _lastParentSize means no draw has happened
        /// yet.
        /// </summary>
        private float _lastScale = 1f;
        private Vector2 _lastSize, _lastParentSize;

        public RectTransform Root { get; }
        public ScrollRect Scroll { get; }
        /// <summary>
        /// Unity's overloaded bool check on Root also returns false once the root object has been
        /// destroyed.
        /// </summary>
        public bool Visible => Root && Root.gameObject.activeInHierarchy;
        public RectTransform Header { get; }
        public EquipmentComparisonPanel(RectTransform parent, Action close, Action pin, Action unpin) {
            _parent = parent; Root = NornWidgets.Rect("WelderoEquipmentComparison", parent);
            // ignoreParentGroups keeps a parent CanvasGroup's alpha and interactable settings from
            // applying to this panel.
            Root.anchorMin = Root.anchorMax = Root.pivot = new(.5f,.5f); NornWidgets.SurfaceAt(Root, NornWidgets.Surface); Root.gameObject.AddComponent<CanvasGroup>().ignoreParentGroups=true;
            Header=NornWidgets.Rect("Header",Root); NornWidgets.SurfaceAt(Header,NornWidgets.HeaderSurface);
            NornWidgets.Frame(Root);
            NornWidgets.BrandMark(Header,18,14,58);
            _title=NornWidgets.Text(Header,"Title","",28,NornWidgets.Pale,true); _subtitle=NornWidgets.Text(Header,"Subtitle","",15,NornWidgets.Muted,false);
            _close=NornWidgets.Button(Root,"Close","×",0,0,42,close);
            // The loop copies i into tab so each click lambda captures its own index. Capturing i
            // directly would hand every button the final value 3, which SelectTab would clamp to
            // 2.
            for (int i=0;i<3;i++) { int tab=i; _tabs[i]=NornWidgets.Button(Root,"Tab"+i,"",0,0,100,()=>SelectTab(tab)); _tabs[i].navigation=new Navigation{mode=Navigation.Mode.Automatic}; }
            _content=NornWidgets.Scroll(Root,140,64,out var scroll); Scroll=scroll;
            _pin=NornWidgets.Button(Root,"Pin","",0,0,200,pin); _unpin=NornWidgets.Button(Root,"Unpin","",0,0,180,unpin); foreach(var b in new[]{_close,_pin,_unpin}) b.navigation=new Navigation{mode=Navigation.Mode.Automatic};
            _footer=NornWidgets.Text(Root,"Footer","",12,NornWidgets.Muted,false);
            // The scrollbar needs Scroll, so it is built after the scroll view, and the panel then
            // stays hidden until Show.
            CreateScrollbar(); Root.gameObject.SetActive(false);
        }
        /// <summary>
        /// Picks the English or German text by the language passed to the last Show.
        /// </summary>
        private string T(string en,string de)=>_german?de:en;
        private static string E(string value)=>FateUi.Escape(value);
        /// <summary>
        /// Percent values go through PercentageText. Everything else prints with up to three
        /// decimals, using a decimal comma in German: 1.23456 becomes "1.235" in English and
        /// "1,235" in German, and 2.0 becomes "2".
        /// </summary>
        private string Number(double value, string unit="") => unit=="%"
            ? PercentageText.Number(value, _german)
            : value.ToString("0.###", _german?CultureInfo.GetCultureInfo("de-DE"):CultureInfo.InvariantCulture);
        /// <summary>
        /// Only refreshes button texts and the unpin button's state; the content is not rebuilt.
        /// </summary>
        public void SetReferenceState(bool pinned) { _pinned=pinned; UpdateControls(); }

        public void Show(EquipmentComparisonModel model, bool german) {
            // wasVisible is read before activation, so the scroll offset of a panel that was
            // hidden is not carried over.
            _model=model; _german=german; bool wasVisible=Visible; Root.gameObject.SetActive(true);
            float scale=NornUiMetrics.Scale(_parent.rect.size);
            // The window is the parent size less a 28-unit margin, divided by the scale because
            // Root is scaled afterwards, then clamped to at most 1000 by 820 and at least 1 by 1.
            // For a 1920×1080 parent at scale 1.5, the width (1920−28)/1.5 ≈ 1261 becomes 1000,
            // and the height ≈ 701 stays.
            Vector2 size=new(Mathf.Min(1000,Mathf.Max(1,(_parent.rect.width-28)/scale)),Mathf.Min(820,Mathf.Max(1,(_parent.rect.height-28)/scale)));
            string fingerprint=Fingerprint(model,german);
            // If the panel was already open and neither the sizes, the scale nor the fingerprint
            // changed, only button texts are refreshed. The scroll position stays, and no row is
            // destroyed and recreated.
            if (wasVisible && _parent.rect.size==_lastParentSize && size==_lastSize && Mathf.Approximately(scale,_lastScale) && fingerprint==_fingerprint) { UpdateControls(); return; }
            // The scroll offset is read before the rebuild replaces the content.
            float scroll = wasVisible ? Scroll.content.anchoredPosition.y : 0;
            // The window position is taken relative to the previous parent size when there was
            // one, so a moved window keeps its relative place after a parent resize. On the first
            // draw it comes from the drag handle's current value.
            Vector2 dragPosition = _lastParentSize.x>0 && _lastParentSize.y>0 ? NornUiMetrics.NormalizedPosition(Root,_lastParentSize) : WindowDragHandle.Normalized(Root);
            // Stored before drawing, so a following Animate sees this draw as current.
            _fingerprint=fingerprint; _lastSize=size; _lastScale=scale; _lastParentSize=_parent.rect.size;
            Root.localScale=Vector3.one*scale;
            // Layout must run first because it sets Root.sizeDelta, and BuildContent, NumericRow
            // and ItemBanner read Root.rect.width to choose wide or stacked layouts at the 720
            // threshold.
            Layout(size); BuildContent();
            // Forcing the layout now makes the content height final, so the saved offset can be
            // clamped against it in the same frame.
            Canvas.ForceUpdateCanvases(); LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            // The offset is clamped to the scrollable range, content height minus viewport height.
            // An old offset of 900 with new content 1200 tall in a 500 viewport becomes 700, and
            // content shorter than the viewport gives 0.
            Scroll.content.anchoredPosition=new(0,Mathf.Clamp(scroll,0,Mathf.Max(0,Scroll.content.rect.height-Scroll.viewport.rect.height)));
            WindowDragHandle.SetNormalized(Root,dragPosition);
            UpdateControls();
        }

        /// <summary>
        /// Out-of-range indices are clamped, so 5 selects the last tab. Reselecting the current
        /// tab, or selecting before any Show, does nothing. A switch rebuilds the content without
        /// resizing and jumps to the top, since normalized position 1 is the top of a vertical
        /// ScrollRect.
        /// </summary>
        public void SelectTab(int index) {
            index=Mathf.Clamp(index,0,2);
            if (_tab==index || _model==null) return;
            _tab=index;
            BuildContent();
            UpdateControls();
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            Scroll.verticalNormalizedPosition=1f;
        }

        /// <summary>
        /// Places the header, tabs and bottom buttons from the window size. All positions are in
        /// unscaled units, because Root.localScale applies the scale.
        /// </summary>
        private void Layout(Vector2 size) {
            Root.sizeDelta=size;
            NornWidgets.At(Header,1,1,size.x-2,88);
            NornWidgets.At(_title.rectTransform,90,12,size.x-164,37);
            NornWidgets.At(_subtitle.rectTransform,91,51,size.x-116,25);
            NornWidgets.At(_close.transform as RectTransform,size.x-58,15,42,34);
            // The three tabs share the width minus 52 units of margins and gaps. At width 1000
            // each tab is 316 wide, placed at x 20, 342 and 664, so the last one ends at 980.
            float tabWidth=(size.x-52)/3;
            for(int i=0;i<3;i++) ResizeButton(_tabs[i],20+i*(tabWidth+6),99,tabWidth);
            // Pin and unpin split the bottom row, each getting at most half of the width minus 58,
            // capped at 230 and 215. At width 1000, pin spans 24–254 and unpin 264–479; at width
            // 400 both are 171 wide.
            ResizeButton(_pin,24,size.y-57,Mathf.Min(230,(size.x-58)/2));
            ResizeButton(_unpin,Mathf.Min(230,(size.x-58)/2)+34,size.y-57,Mathf.Min(215,(size.x-58)/2));
            NornWidgets.At(_footer.rectTransform,25,size.y-22,size.x-50,18);
        }

        /// <summary>
        /// Buttons are always 34 high. A child named GoldRule, when present, is stretched along the
        /// bottom two units to the new width.
        /// </summary>
        private static void ResizeButton(Button button,float x,float y,float width) {
            NornWidgets.At(button.transform as RectTransform,x,y,width,34);
            if (button.transform.Find("GoldRule") is RectTransform rule) NornWidgets.At(rule,0,32,width,2);
        }

        /// <summary>
        /// Rewrites every label on each call, so a language change passed to Show is picked up. The
        /// selected tab is styled apart from the others, and unpin is clickable only while a
        /// reference is pinned.
        /// </summary>
        private void UpdateControls() {
            _title.text=T("Equipment comparison","Ausrüstung vergleichen");
            _subtitle.text=T("Compare equipment, understand perks and inspect saved values.","Ausrüstung vergleichen · Perks verstehen · Werte nachlesen");
            var labels=_german?new[]{"Vergleich","Perks erklärt","Werte & Regeln"}:new[]{"Compare","Perks explained","Values & rules"};
            for(int i=0;i<3;i++) { _tabs[i].GetComponentInChildren<TextMeshProUGUI>(true).text=labels[i]; NornWidgets.StyleButton(_tabs[i],i==_tab,false); }
            _pin.GetComponentInChildren<TextMeshProUGUI>(true).text=T("Remember this item","Als Referenz merken");
            _unpin.GetComponentInChildren<TextMeshProUGUI>(true).text=T("Compare equipped","Angelegtes vergleichen");
            _unpin.interactable=_pinned; NornWidgets.StyleButton(_pin,true,false); NornWidgets.StyleButton(_unpin,false,false);
            // The move hint appears only when the window is at least 720 wide, the same threshold
            // used for the wide layouts.
            _footer.text=T("F6 / Esc: close · Wheel / PgUp / PgDn: scroll","F6 / Esc: schließen · Mausrad / Bild auf/ab: scrollen")+(Root.rect.width>=720?T(" · Drag title: move"," · Titel ziehen: verschieben"):"");
        }

        /// <summary>
        /// Rebuilds the scroll content from _model and _tab. The order matters: cached numeric rows
        /// are dropped first, the old children are cleared, the tab content is added, and column
        /// alignment runs last over the rows just created.
        /// </summary>
        private void BuildContent() {
            _numericRows.Clear();
            // Destroy only takes effect at the end of the frame, so each child is also
            // deactivated. Layout groups skip inactive children, which keeps the forced rebuild in
            // Show and SelectTab from measuring stale rows. Iterating backwards keeps the indices
            // valid.
            for (int i=_content.childCount-1;i>=0;i--) { var child=_content.GetChild(i).gameObject; child.SetActive(false); UnityEngine.Object.Destroy(child); }
            if (_model==null) return;
            if (_tab==0) {
                RectTransform itemRow=_content;
                // With a reference item and a window at least 720 wide, the two banners share a
                // horizontal row that expands them to equal widths. Otherwise they stack directly
                // in the content.
                if (_model.Baseline!=null && Root.rect.width>=720) {
                    itemRow=NornWidgets.Rect("ComparedItems",_content); var comparison=itemRow.gameObject.AddComponent<HorizontalLayoutGroup>(); comparison.spacing=10; comparison.childControlHeight=comparison.childControlWidth=true; comparison.childForceExpandWidth=true; comparison.childForceExpandHeight=false;
                }
                if (_model.Baseline!=null) ItemBanner(_model.Baseline, _model.BaselineLabel, _model.BaselineFate,itemRow);
                ItemBanner(_model.Candidate, T("THIS ITEM","BETRACHTETES ITEM"), _model.CandidateFate,itemRow);
            } else {
                // Tabs 1 and 2 replace the banners with one compact heading that names this item
                // and, when present, the reference.
                string intro = "<b>"+T("This item: ","Dieses Item: ")+ItemName(_model.Candidate,_model.CandidateFate)+"</b>";
                if (Classification.Describe(_model.Candidate)!=null) intro += "   <color=#E6B257>Gear Score "+FateUi.GearScoreDigits(FateUi.GearScoreNumber(GearScoreService.ForItem(_model.Candidate,Int32.MaxValue).Score))+"</color>";
                if (_model.Baseline!=null) intro+="\n<size=14>"+E(_model.BaselineLabel)+": "+ItemName(_model.Baseline,_model.BaselineFate)+"</size>";
                Paragraph(_content,"CompactIdentity",intro,18);
            }
            // The status line appears only for problem states; Active and Default items show none
            // here.
            if (_model.CandidateDiagnostic.Status!=FateStatus.Active && _model.CandidateDiagnostic.Status!=FateStatus.Default) Paragraph(_content,"CandidateStatus",E(DiagnosticText(_model.CandidateDiagnostic)),15,NornWidgets.Gold);
            if (_tab==0) Paragraph(_content,"ComparisonSummary",E(_model.Summary),17,NornWidgets.Gold);
            if (_tab==0) Overview(); else if (_tab==1) Explained(); else Exact();
            Paragraph(_content,"ReferenceHelp",T("Want to compare two items in your bag? Remember this item, then hover the other item and press F6. Return to equipped comparison at any time.","Zwei Items im Inventar vergleichen? Dieses Item als Referenz merken, dann über das andere fahren und F6 drücken. Du kannst jederzeit wieder mit angelegter Ausrüstung vergleichen."),14,NornWidgets.Muted);
            AlignNumericColumns();
        }
        private static string ItemName(ItemDrop.ItemData item,Weldero.Core.Fateprint fate) {
            // Falls back to the raw shared name when no localization instance exists.
            string localized=Localization.instance!=null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            // Colors the escaped name with the fate's rarity color, or with a fixed default when
            // there is no rarity.
            return "<color="+(FateUi.Rarity(fate)?.Color??"#EFEBDE")+">"+E(localized)+"</color>";
        }

        private void ItemBanner(ItemDrop.ItemData item,string label,Weldero.Core.Fateprint fate,RectTransform parent) {
            // The accent color follows the fate's rank, and rank 0 is used when the item has no
            // fate.
            var banner=Card("ItemBanner",FateUi.ColorOf(fate?.Rank ?? 0),parent);
            banner.gameObject.AddComponent<LayoutElement>().flexibleWidth=1;
            var identity=NornWidgets.Rect("ItemIdentity",banner); var identityLayout=identity.gameObject.AddComponent<LayoutElement>();
            // iconImage.enabled is set from the sprite, so the image is hidden when the item
            // returns no icon sprite.
            var icon=NornWidgets.Rect("Icon",identity); NornWidgets.At(icon,0,4,54,54); var iconImage=icon.gameObject.AddComponent<Image>(); iconImage.sprite=item.GetIcon(); iconImage.preserveAspect=true; iconImage.raycastTarget=false; iconImage.enabled=iconImage.sprite;
            var name=NornWidgets.Text(identity,"IdentityText","<size=13><color=#97AABC>"+E(label)+"</color></size>\n<b>"+ItemName(item,fate)+"</b>",22,NornWidgets.Pale,false); NornWidgets.Fill(name.rectTransform,68,1,0,1); name.textWrappingMode=TextWrappingModes.Normal; name.overflowMode=TextOverflowModes.Overflow;
            // The text width is estimated because the layout is not built yet: the full width less
            // 60 when stacked, or half of the width less 70 when side by side. At width 1000 side
            // by side that is 465, leaving 465−98 = 367 for text after the icon column.
            float availableWidth=parent==_content ? Root.rect.width-60 : (Root.rect.width-70)/2;
            // The identity block is at least 66 high, which fits the 54-unit icon, and grows to
            // the wrapped text height plus 4.
            identityLayout.preferredHeight=Mathf.Max(66,name.GetPreferredValues(name.text,Mathf.Max(1,availableWidth-98),32767).y+4);
            string rarity=FateUi.Rarity(fate)?.Name ?? T("Unrated / inactive","Ohne aktiven Fateprint");
            // An item without a fate shows the unrated label and 0 perks.
            Paragraph(banner,"ItemMeta",E(rarity)+"   ·   "+T("Item level ","Item-Stufe ")+item.m_quality+"   ·   "+(fate?.Perks.Count??0)+" Perks",14,NornWidgets.Muted);
            if (Classification.Describe(item)!=null) {
                var score=GearScoreService.ForItem(item,Int32.MaxValue);
                Paragraph(banner,"GearScore","<b>Gear Score "+FateUi.GearScoreDigits(FateUi.GearScoreNumber(score.Score))+"</b>",24,NornWidgets.Gold);
            }
        }

        /// <summary>
        /// Fills the first tab in this order: the gear score breakdown, perk change counts when a
        /// reference exists, one card per stat, the perk list, and the model's notes.
        /// </summary>
        private void Overview() {
            if (_model==null) return;
            GearScoreBreakdown();
            if (_model.Baseline!=null) {
                string changes=T("Perks: ",
                                 "Perks: ")+_model.Perks.Count(p=>p.Change==PerkChange.Gained)+T(" added"," neu")+"   ·   "+_model.Perks.Count(p=>p.Change==PerkChange.Changed)+T(" changed"," verändert")+"   ·   "+_model.Perks.Count(p=>p.Change==PerkChange.Lost)+T(" removed"," fallen weg")+"   ·   "+_model.Perks.Count(p=>p.Change==PerkChange.Unchanged)+T(" unchanged"," gleich");
                Paragraph(_content,"ChangeCounts",changes,16,NornWidgets.Pale);
            }
            Section(T("ITEM VALUES","ITEM-WERTE"));
            Paragraph(_content,"StatLegend",T("Reference → this item. Green = better for this value; orange = worse. A conditional perk is explained separately.","Referenz → betrachtetes Item. Grün = bei diesem Wert besser; Orange = schlechter. Bedingte Perks werden separat erklärt."),15,NornWidgets.Muted);
            var statNotes=new HashSet<string>();
            foreach (var stat in _model.Stats) {
                string before=stat.Before.HasValue ? Number(stat.Before.Value,stat.Unit)+stat.Unit : "—";
                // A delta is shown only when its size exceeds 0.0005, so a change that would print
                // as 0 under three-decimal formatting is hidden. A delta of 0.0004 shows nothing,
                // while 0.25 shows "(+0.25)".
                string change=stat.Delta.HasValue && Math.Abs(stat.Delta.Value)>0.0005 ? "("+(stat.Delta.Value>0?"+":"")+Number(stat.Delta.Value,stat.Unit)+stat.Unit+")" : "";
                // The card tint follows the stat's direction: positive uses Better, negative uses
                // Worse, and zero stays muted.
                var row=Card("Stat_"+stat.Id, stat.Direction>0?Better:(stat.Direction<0?Worse:NornWidgets.Muted));
                NumericRow(row,"Stat","<b>"+E(stat.Label)+"</b>",new[]{before,"→",Number(stat.After,stat.Unit)+stat.Unit,change},18);
                // Notes are deduplicated through the HashSet, so a note shared by several stats
                // appears only under the first of them.
                if (!String.IsNullOrEmpty(stat.Note) && statNotes.Add(stat.Note)) Paragraph(row,"StatNote",E(stat.Note),14,NornWidgets.Muted);
            }
            Section(_model.Baseline==null ? T("THIS ITEM'S PERKS","PERKS DIESES ITEMS") : T("PERK CHANGES","PERK-ÄNDERUNGEN"));
            // OrderBy is stable, so gained perks come first, then changed, then lost, then the
            // rest, and each group keeps the model's order.
            foreach (var perk in _model.Perks.OrderBy(p=>ChangeOrder(p.Change))) PerkDifference(perk);
            if (_model.Perks.Count==0) Paragraph(_content,"NoPerks",T("Neither item has a stored perk to compare.","Keines der Items hat gespeicherte Perks zum Vergleichen."),17);
            foreach(var note in _model.Notes) Paragraph(_content,"ComparisonNote",E(note),15,NornWidgets.Gold);
        }

        /// <summary>
        /// Lower numbers sort first. Any other change value, including Unchanged, sorts last.
        /// </summary>
        private static int ChangeOrder(PerkChange change) => change switch { PerkChange.Changed=>1, PerkChange.Gained=>0, PerkChange.Lost=>2, _=>3 };

        /// <summary>
        /// Only items that Classification.Describe recognizes get a score section. The score is
        /// split into base and perk points, then into offense, defense and utility, followed by one
        /// row per perk contribution.
        /// </summary>
        private void GearScoreBreakdown() {
            if (_model==null || Classification.Describe(_model.Candidate)==null) return;
            var score=GearScoreService.ForItem(_model.Candidate,Int32.MaxValue);
            Section(T("GEAR SCORE · ROLE BENCHMARK","GEAR SCORE · EINSATZZWECK"));
            string difference=HoverComparison.GearScoreDifference(_model,_german);
            Paragraph(_content,"GearScoreTotal","<b>"+FateUi.GearScoreDigits(FateUi.GearScoreNumber(score.Score))+"</b> "+difference+"   ·   "+FateUi.GearScoreRole(score.Role,_german),23,NornWidgets.Gold);
            Paragraph(_content,"GearScoreExplanation",FateUi.GearScoreExplanation(_german),15,NornWidgets.Muted);
            NumericRow(_content,"GearScoreComponent",T("Base equipment:","Grundausrüstung:"),new[]{FateUi.GearScoreNumber(score.BaseScore)},16);
            // The perk line is the total minus the base score, so the two lines add up to the
            // total. A score of 52 over a base of 40 shows the perks adding 12.
            NumericRow(_content,"GearScoreComponent","Perks:",new[]{FateUi.GearScoreDelta(score.Score-score.BaseScore)},16);
            NumericRow(_content,"GearScoreComponent",T("Offense:","Angriff:"),new[]{FateUi.GearScoreNumber(score.Offense)},16);
            NumericRow(_content,"GearScoreComponent",T("Defense:","Verteidigung:"),new[]{FateUi.GearScoreNumber(score.Defense)},16);
            NumericRow(_content,"GearScoreComponent",T("Utility:","Nutzen:"),new[]{FateUi.GearScoreNumber(score.Utility)},16);
            if (score.Contributions.Count>0) {
                foreach (var perk in score.Contributions) {
                    string points=FateUi.GearScoreDelta(perk.Score);
                    var roll=_model.CandidateFate?.Perks.FirstOrDefault(p=>p.Id==perk.PerkId);
                    var definition=roll==null ? null : FateUi.Definition(roll.Id);
                    // A neutral tint is used when the formatted points read exactly "0.00";
                    // otherwise the color follows the sign of the raw score. The roll is looked up
                    // by perk id in the candidate's fate, and when it is missing the row keeps
                    // plain styling.
                    var row=NumericRow(_content,"GearScorePerk","<b>"+E(perk.Name)+"</b>"+PerkTextStyle.ClassSuffix(definition?.Class,12),new[]{"<color="+(points=="0.00"?"#B9C2C5":perk.Score>0?"#8FE0A2":"#F09393")+">"+points+"</color>"},16);
                    if (perk.Explanation.Length>0) Paragraph(_content,"GearScorePerkExplanation",E(perk.Explanation),14,NornWidgets.Muted);
                    if (roll!=null) PerkTextStyle.Apply(row,PerkTextStyle.For(definition,roll,_model.CandidateDiagnostic.Status==FateStatus.Active),perk.Name.Length);
                }
                Paragraph(_content,"GearScoreAttribution",T("Perk points are added in order with interactions and caps applied. Their sum plus base equipment gives the score before rounding.","Perk-Punkte werden nacheinander mit Wechselwirkungen und Grenzen berechnet. Ihre Summe plus Grundausrüstung ergibt den Wert vor dem Runden."),14,NornWidgets.Muted);
            }
            // Warnings always print, even when the contribution list is empty.
            foreach (string warning in score.Warnings) Paragraph(_content,"GearScoreWarning",E(warning),14,NornWidgets.Gold);
        }

        /// <summary>
        /// Renders one perk card of the first tab. It shows a state title and summaries of the
        /// reference and candidate rolls, and for changed perks one row per parameter whose value
        /// differs.
        /// </summary>
        private void PerkDifference(ComparisonPerk perk) {
            string state=perk.Change==PerkChange.Gained?T("ADDED","KOMMT DAZU"):perk.Change==PerkChange.Lost?T("REMOVED","FÄLLT WEG"):(perk.Change==PerkChange.Changed?T("CHANGED","VERÄNDERT SICH"):T("UNCHANGED","BLEIBT GLEICH"));
            // Without a reference, every perk is simply labelled as belonging to this item.
            if (_model?.Baseline==null) state=T("THIS ITEM","DIESES ITEM");
            var definition=FateUi.Definition(perk.Id);
            var card=PerkCard("PerkChange_"+perk.Id,definition?.Class);
            // Gaining a negative-class perk takes the color of losing an ordinary one, and the
            // reverse, so the color tracks whether the change helps the item. Other changes stay
            // neutral.
            string stateColor=perk.Change==PerkChange.Gained ? (definition?.Class==PerkClass.Negative ? "#F09393" : "#8FE0A2") : perk.Change==PerkChange.Lost ? (definition?.Class==PerkClass.Negative ? "#8FE0A2" : "#F09393") : "#B9C2C5";
            var title=Paragraph(card,"ChangeTitle","<color="+stateColor+">"+state+"</color>   <b>"+E(perk.Name)+"</b>"+PerkTextStyle.ClassSuffix(definition?.Class,12));
            var currentRoll=perk.After ?? perk.Before;
            // The style follows the candidate roll when it exists, otherwise the reference roll.
            // The offset state.Length+3 covers the state word and the three spaces before the name
            // in the title.
            if (currentRoll!=null) PerkTextStyle.Apply(title,PerkTextStyle.For(definition,currentRoll,perk.After!=null ? perk.AfterActive : perk.BeforeActive),perk.Name.Length,state.Length+3);
            // Unchanged perks show a single summary, the candidate's, with no prefix.
            if (perk.Before!=null && perk.Change!=PerkChange.Unchanged) RollSummary(card,T("Reference: ","Referenz: "),definition,perk.Before,perk.BeforeActive);
            if (perk.After!=null) RollSummary(card,perk.Change==PerkChange.Unchanged ? "" : T("This item: ","Dieses Item: "),definition,perk.After,perk.AfterActive);
            // Per-parameter rows are drawn only for changed perks whose saved definition version
            // equals the current definition's, and only when both rolls exist.
            if (perk.Change==PerkChange.Changed && definition!=null && definition.DefinitionVersion==perk.DefinitionVersion && perk.Before!=null && perk.After!=null) {
                foreach (var parameter in definition.Parameters) {
                    // Parameters missing from either roll, or differing by less than 0.000001, are
                    // skipped.
                    if (!perk.Before.Values.TryGetValue(parameter.Id,out double before) || !perk.After.Values.TryGetValue(parameter.Id,out double after) || Math.Abs(after-before)<0.000001) continue;
                    // A direction of zero counts as not better, so such a change is labelled worse
                    // and tinted with Worse.
                    bool better=EquipmentComparison.ParameterDirection(definition,parameter,before,after)>0;
                    // With unit "s", a before value of 2.5 and an after value of 2 give "(-0.5s)".
                    string delta="("+(after>before?"+":"")+Number(after-before,parameter.Unit)+parameter.Unit+")";
                    NumericRow(card,"ParameterChange",(better?T("Better","Besser"):T("Worse","Schlechter"))+": "+E(EquipmentComparison.ParameterLabel(parameter.Id,_german)),new[]{Number(before,parameter.Unit)+parameter.Unit,"→",Number(after,parameter.Unit)+parameter.Unit,delta},14,better?Better:Worse);
                }
            }
        }

        /// <summary>
        /// Unknown definitions still get a quality line. Inactive rolls get an inactive prefix and
        /// the Worse color.
        /// </summary>
        private void RollSummary(RectTransform card,string prefix,PerkDefinition definition,RolledPerk roll,bool active) {
            string summary=definition==null ? T("Unknown perk definition.","Unbekannte Perk-Definition.") : PerkGuidance.Describe(definition,roll,_german,Plugin.Settings.Limits).Summary;
            Paragraph(card,"RollSummary",E(prefix+summary),16);
            Paragraph(card,"RollQuality",(active?"":T("INACTIVE · ","INAKTIV · "))+E(FateUi.QualityWithOdds(roll,_german)),13,active ? NornWidgets.Muted : Worse);
        }

        /// <summary>
        /// Fills the second tab with plain-language guides for the candidate's perks, and for the
        /// reference's perks when a different reference item has a fate.
        /// </summary>
        private void Explained() {
            if (_model==null) return;
            Section(T("THIS ITEM · PERKS EXPLAINED","DIESES ITEM · PERKS ERKLÄRT"));
            ExplainFate(_model.CandidateFate,_model.CandidateDiagnostic);
            // The reference section is skipped when the reference is the candidate itself, since
            // it would repeat the same perks.
            if (_model.BaselineFate!=null && _model.Baseline!=_model.Candidate) { Section(T("REFERENCE · PERKS EXPLAINED","REFERENZ · PERKS ERKLÄRT")); ExplainFate(_model.BaselineFate,_model.BaselineDiagnostic); }
            Paragraph(_content,"QualityExplanation",E(PerkGuidance.QualityExplanation(_german)),15,NornWidgets.Muted);
            Paragraph(_content,"Glossary",T("HP = health. Eitr = magic energy. Cooldown = time until an effect can activate again. Stagger = making an enemy lose balance; it is not extra health damage.","LP = Lebenspunkte. Eitr = Magieenergie. Abklingzeit = Wartezeit bis zur nächsten Auslösung. Taumeln = Gegner aus dem Gleichgewicht bringen; es ist kein zusätzlicher Lebenspunkte-Schaden."),15,NornWidgets.Muted);
        }

        /// <summary>
        /// Perks are styled as active only when the fate's status is Active and the guide knows the
        /// perk.
        /// </summary>
        private void ExplainFate(Weldero.Core.Fateprint fate,FateDiagnostic diagnostic) {
            bool active=diagnostic.Status==FateStatus.Active;
            if (!active && diagnostic.Status!=FateStatus.Default) Paragraph(_content,"EffectStatus",E(DiagnosticText(diagnostic)),15,NornWidgets.Gold);
            if (fate!=null) Paragraph(_content,"RarityOdds",E(ProbabilityText.RarityLabel(fate,_german)),14,NornWidgets.Muted);
            // With no fate, the diagnostic text explains why. With a fate but no perks, the item
            // is described as normal equipment. In both cases nothing more is drawn.
            if (fate==null || fate.Perks.Count==0) { Paragraph(_content,"NoActivePerks",fate==null ? E(DiagnosticText(diagnostic)) : T("Normal equipment with no perks. The item values still apply.","Normale Ausrüstung ohne Perks. Die Item-Werte gelten trotzdem."),17); return; }
            foreach (var roll in fate.Perks) {
                var definition=FateUi.Definition(roll.Id);
                // A perk whose id has no current definition gets a one-line notice instead of a
                // card.
                if (definition==null) { Paragraph(_content,"UnknownPerk",E(roll.Id)+T(" · unsupported"," · nicht unterstützt"),17); continue; }
                var guide=PerkGuidance.Describe(definition,roll,_german,Plugin.Settings.Limits);
                var card=PerkCard("PerkGuide_"+roll.Id,definition.Class);
                PerkTextStyle.Apply(Paragraph(card,"PerkName","<b>"+E(definition.Name)+"</b>"+PerkTextStyle.ClassSuffix(definition.Class,13)+"   <size=14><color=#D6CBB3>"+E(FateUi.QualityLabel(roll))+"</color></size>",21),PerkTextStyle.For(definition,roll,active && guide.IsKnown),definition.Name.Length);
                Paragraph(card,"PerkOdds",E(ProbabilityText.Compact(roll,_german)),14,NornWidgets.Muted);
                if (!active) Paragraph(card,"Inactive",T("INACTIVE · Saved effect; currently grants no bonus.","INAKTIV · Gespeicherter Effekt; gewährt aktuell keinen Bonus."),15,Worse);
                Paragraph(card,"Summary",E(guide.Summary),18);
                if (guide.Trigger.Length>0) Paragraph(card,"Trigger","<color=#9ADDD2>"+T("WHEN  ","WANN  ")+"</color>"+E(guide.Trigger),16);
                if (guide.Example.Length>0) Paragraph(card,"Example","<color=#E8CB85>"+T("EXAMPLE  ","BEISPIEL  ")+"</color>"+E(guide.Example),16);
                if (guide.Notes.Length>0) Paragraph(card,"Notes",E(guide.Notes),15,NornWidgets.Muted);
            }
        }

        /// <summary>
        /// Fills the third tab: exact saved values and ranges for both fates, the game's own
        /// tooltip text for each item, and explanations of ranges and odds.
        /// </summary>
        private void Exact() {
            if (_model==null) return;
            Section(T("SAVED VALUES · THIS ITEM","GESPEICHERTE WERTE · DIESES ITEM"));
            ExactFate(_model.CandidateFate,_model.CandidateDiagnostic);
            if (_model.BaselineFate!=null && _model.Baseline!=_model.Candidate) { Section(T("SAVED VALUES · REFERENCE","GESPEICHERTE WERTE · REFERENZ")); ExactFate(_model.BaselineFate,_model.BaselineDiagnostic); }
            Section(T("VALHEIM ITEM DETAILS","VALHEIM-ITEMDETAILS"));
            Paragraph(_content,"NativeInfoHelp",T("Original item descriptions, native effects and set requirements. These are native tooltip values for the current character; they do not simulate the complete loadout after a swap.","Originale Beschreibungen, angeborene Effekte und Set-Anforderungen. Diese normalen Tooltip-Werte beziehen sich auf den aktuellen Charakter; sie simulieren nicht die komplette Ausrüstung nach einem Wechsel."),15,NornWidgets.Muted);
            var nativeCandidate=Card("NativeCandidate",FateUi.ColorOf(_model.CandidateFate?.Rank ?? 0));
            Paragraph(nativeCandidate,"NativeTitle",T("THIS ITEM · ","DIESES ITEM · ")+ItemName(_model.Candidate,_model.CandidateFate),18);
            // The native info is passed without E, unlike the item names around it.
            Paragraph(nativeCandidate,"NativeItemInfo",_model.CandidateNativeInfo,16);
            if (_model.Baseline!=null && _model.Baseline!=_model.Candidate) {
                var nativeBaseline=Card("NativeBaseline",FateUi.ColorOf(_model.BaselineFate?.Rank ?? 0)); Paragraph(nativeBaseline,"NativeTitle",E(_model.BaselineLabel)+" · "+ItemName(_model.Baseline,_model.BaselineFate),18); Paragraph(nativeBaseline,"NativeItemInfo",_model.BaselineNativeInfo,16);
            }
            Paragraph(_content,"RangeExplanation",T("Ranges below are the current server definitions for this rarity. Existing rolls remain saved permanently and can differ after a balance change. An item's PQS does not predict its drop chance or your final combat damage.","Die Spannen stammen aus den aktuellen Server-Regeln für diese Seltenheit. Bestehende Rolls bleiben dauerhaft gespeichert und können nach Balance-Änderungen davon abweichen. PQS sagt weder die Dropchance noch deinen endgültigen Kampfschaden aus."),15,NornWidgets.Muted);
            Paragraph(_content,"ProbabilityExplanation",E(ProbabilityText.Explanation(_german)),15,NornWidgets.Muted);
        }

        /// <summary>
        /// Lists one fate's saved state: the diagnostic, the rarity odds, whether odds were stored,
        /// and one card per perk with every parameter's saved value, quality and current range. The
        /// crafter follows when enabled.
        /// </summary>
        private void ExactFate(Weldero.Core.Fateprint fate,FateDiagnostic diagnostic) {
            Paragraph(_content,"Diagnostic",E(DiagnosticText(diagnostic)),15,NornWidgets.Gold);
            // German text comes from the fixed table in DiagnosticText, so for problem states
            // other than Unrated the raw message is added as technical detail.
            if (_german && diagnostic.Status!=FateStatus.Active && diagnostic.Status!=FateStatus.Default && diagnostic.Status!=FateStatus.Unrated) Paragraph(_content,"OriginalDiagnostic","Technische Details (Originaltext): "+E(diagnostic.Message),14,NornWidgets.Muted);
            if (fate==null) return;
            Paragraph(_content,"RarityOdds",E(ProbabilityText.RarityLabel(fate,_german)),15,NornWidgets.Muted);
            Paragraph(_content,"OddsProvenance",fate.Odds==null ? T("Roll odds were not saved for this item. Current settings cannot recover its historical probabilities.","Die Roll-Chancen dieses Items wurden nicht gespeichert. Aktuelle Regeln können seine damaligen Wahrscheinlichkeiten nicht wiederherstellen.") : T("Probabilities below were saved with this Fateprint and remain unchanged when server settings change.","Die folgenden Wahrscheinlichkeiten wurden mit diesem Fateprint gespeichert und bleiben bei geänderten Server-Regeln unverändert."),14,NornWidgets.Muted);
            foreach (var roll in fate.Perks) {
                var definition=FateUi.Definition(roll.Id);
                var card=PerkCard("Exact_"+roll.Id,definition?.Class);
                // When the definition is missing or its version differs from the saved roll's,
                // parameters cannot be matched by definition, so the saved key/value pairs are
                // listed raw instead.
                if (definition==null || definition.DefinitionVersion!=roll.DefinitionVersion) { Paragraph(card,"UnknownVersion",E(roll.Id)+" · "+T("Unsupported saved version ","Nicht unterstützte gespeicherte Version ")+roll.DefinitionVersion,18,Worse); foreach (var saved in roll.Values) Paragraph(card,"SavedUnknownValue",E(saved.Key)+": "+Number(saved.Value,""),16); continue; }
                PerkTextStyle.Apply(Paragraph(card,"Name","<b>"+E(definition.Name)+"</b>"+PerkTextStyle.ClassSuffix(definition.Class,13)+"<color=#D6CBB3> · "+E(FateUi.QualityLabel(roll))+"</color>",19),PerkTextStyle.For(definition,roll,diagnostic.Status==FateStatus.Active),definition.Name.Length);
                Paragraph(card,"PerkOdds",E(ProbabilityText.Compact(roll,_german)),14,NornWidgets.Muted);
                foreach (var parameter in definition.Parameters) {
                    // Ranges come from the current definition for the fate's rank, so they can
                    // differ from the bounds that applied when the roll was made.
                    var range=EffectiveRange.ForRank(parameter,fate.Rank);
                    string value=roll.Values.TryGetValue(parameter.Id,out var saved)?Number(saved,parameter.Unit)+parameter.Unit:T("missing","fehlt");
                    // Quality scores are stored from 0 to 10000 and shown as percentages after
                    // dividing by 100, so 8750 becomes 87.5. A score that is missing or outside
                    // that range shows a dash.
                    string quality=roll.QualityScores.TryGetValue(parameter.Id,out var score) && 
                                   score >= 0 && score <= 10000
                                       ? PercentageText.Format(score / 100.0, _german) 
                                       : "—";
                    NumericRow(card,"Value","<b>"+E(EquipmentComparison.ParameterLabel(parameter.Id,_german))+":</b>",new[]{value,"PQS "+quality},16);
                    NumericRow(card,"ValueRange",T("Current range:","Aktuelle Spanne:"),new[]{Number(range.Min,parameter.Unit)+"–"+Number(range.Max,parameter.Unit)+parameter.Unit},16);
                    // Per-parameter odds appear only when the roll saved odds that include an
                    // entry for this parameter.
                    if (roll.Odds!=null && roll.Odds.ParameterQualityOrBetterProbabilities.TryGetValue(parameter.Id,out double qualityOdds)) NumericRow(card,"ParameterOdds",T("This parameter quality or higher:","Diese Parameterqualität oder höher:"),new[]{ProbabilityText.Percentage(qualityOdds)},14,NornWidgets.Muted);
                }
                Paragraph(card,"Stacking",T("Stacking rule: ","Kombinationsregel (Originaltext): ")+E(definition.Stacking),14,NornWidgets.Muted);
                if (definition.SafetyLimits.Length>0) Paragraph(card,"SafetyLimits",T("Limits: ","Grenzen (Originaltext): ")+E(definition.SafetyLimits),14,NornWidgets.Muted);
                var guide=PerkGuidance.Describe(definition,roll,_german,Plugin.Settings.Limits);
                if (guide.Notes.Length>0) Paragraph(card,"CurrentLimits",E(guide.Notes),15,NornWidgets.Pale);
            }
            // The crafter line needs both the global flag and a non-empty name.
            if (FateUi.ShowCrafter && fate.CrafterName.Length>0) Paragraph(_content,"Crafter",T("Crafted by ","Hergestellt von ")+E(fate.CrafterName),14,NornWidgets.Muted);
        }

        /// <summary>
        /// Section headings go straight into the content, with wider letter spacing and a top
        /// margin of 12 to set them off from the previous block.
        /// </summary>
        private void Section(string title) { var label=Paragraph(_content,"Section",title,16,NornWidgets.Copper); label.characterSpacing=1.2f; label.fontStyle=FontStyles.Bold; label.margin=new(0,12,0,3); }
        /// <summary>
        /// In German the status maps to fixed texts, and any status not listed falls to the
        /// damaged-data text. In English the diagnostic's own message is used unchanged.
        /// </summary>
        private string DiagnosticText(FateDiagnostic diagnostic)=>_german?diagnostic.Status switch{
            FateStatus.Active=>"Perks aktiv · gespeicherte Signatur geprüft.",
            FateStatus.Default=>"Default · dieses Item wurde ohne Perks hergestellt. Das Ergebnis ist dauerhaft.",
            FateStatus.Unrated=>"Ohne Fateprint · auf diesem Item sind keine Perks gespeichert.",
            FateStatus.Pending=>"Perks ausstehend · der ursprüngliche Herstellungsvorgang muss auf dem ursprünglichen Server wiederhergestellt werden. Nutze dort Recover pending items mit dem herstellenden Charakter.",
            FateStatus.Aborted=>"Herstellung abgebrochen · dieses Item erhält keine Perks durch Wiederherstellung.",
            FateStatus.WaitingForAuthority=>"Perks warten auf den Server · die gespeicherten Daten bleiben erhalten. Die ursprüngliche Server-Identität muss bereit und verbunden sein.",
            FateStatus.DifferentAuthority=>"Perks inaktiv · dieses Item stammt von einer anderen Server-Identität. Kehre zum ursprünglichen Server zurück. Trat dies nach einem Update auf, muss der Admin dessen ursprünglichen Schlüssel aus einem Backup wiederherstellen.",
            FateStatus.MissingProof=>"Perks inaktiv · die gespeicherte Signatur oder Server-ID fehlt. Benötigt ein gültiges Item- oder Charakter-Backup; Pending-Recovery erzeugt keine neue Signatur.",
            FateStatus.InvalidSignature=>"Perks inaktiv · die Signatur lässt sich nicht prüfen. Die Daten bleiben erhalten. Der Admin muss Log und ursprüngliches Backup prüfen.",
            _=>"Perks inaktiv · gespeicherte Daten sind beschädigt, unvollständig oder nicht unterstützt. Daten bleiben erhalten; ein gültiges Backup kann erforderlich sein.",
        }:diagnostic.Message;
        /// <summary>
        /// Every paragraph's text is normalized by PercentageText for the current language before
        /// it is drawn.
        /// </summary>
        private TextMeshProUGUI Paragraph(RectTransform parent,string name,string value,float size=17,Color? color=null){return NornWidgets.Paragraph(parent,name,PercentageText.Normalize(value,_german),size,color);}
        /// <summary>
        /// Builds a label plus right-aligned value cells. Below a width of 720 the label stacks
        /// above the values; wider, they share a line and the label takes the spare width. Cell
        /// layouts are recorded under the row name so AlignNumericColumns can match widths across
        /// rows of that name, and the label is returned.
        /// </summary>
        private TextMeshProUGUI NumericRow(RectTransform parent,string name,string label,string[] values,float size,Color? color=null) {
            var row=NornWidgets.Rect(name+"Row",parent);
            bool narrow=Root.rect.width<720;
            UnityEngine.UI.HorizontalOrVerticalLayoutGroup layout=narrow ? row.gameObject.AddComponent<VerticalLayoutGroup>() : row.gameObject.AddComponent<HorizontalLayoutGroup>(); layout.spacing=narrow ? 3 : 12; layout.childControlWidth=layout.childControlHeight=true; layout.childForceExpandWidth=narrow; layout.childForceExpandHeight=false;
            var text=Paragraph(row,name,label,size,color);
            if (!narrow) { var textLayout=text.gameObject.AddComponent<LayoutElement>(); textLayout.minWidth=textLayout.preferredWidth=0; textLayout.flexibleWidth=1; }
            var fields=NornWidgets.Rect(name+"Fields",row); var fieldLayout=fields.gameObject.AddComponent<HorizontalLayoutGroup>(); fieldLayout.spacing=6; fieldLayout.childAlignment=TextAnchor.UpperRight; fieldLayout.childControlWidth=fieldLayout.childControlHeight=true; fieldLayout.childForceExpandWidth=fieldLayout.childForceExpandHeight=false;
            var cells=new LayoutElement[values.Length];
            for(int i=0;i<values.Length;i++) {
                string value=PercentageText.Normalize(values[i],_german);
                var field=Paragraph(fields,name+"Value"+i,TabularNumbers(value),size,color); field.alignment=TextAlignmentOptions.TopRight; field.textWrappingMode=TextWrappingModes.NoWrap;
                // The arrow cell is exactly one font size wide. Any other cell is at least six
                // font sizes wide, or its measured text width rounded up plus 2 if that is larger.
                // At size 18 the minimum is 108, so short values share that width while long ones
                // widen their cell.
                var layoutField=field.gameObject.AddComponent<LayoutElement>(); float width=value=="→"?size:Mathf.Max(size*6,Mathf.Ceil(field.GetPreferredValues(field.text).x)+2); layoutField.minWidth=layoutField.preferredWidth=width; layoutField.flexibleWidth=0; cells[i]=layoutField;
            }
            if (!_numericRows.TryGetValue(name,out var rows)) _numericRows.Add(name,rows=new());
            rows.Add(cells); return text;
        }
        /// <summary>
        /// Wraps each number, with an optional plus, minus or − sign, in a fixed-width mspace so
        /// digits line up across rows. The first alternative matches whole rich-text tags,
        /// including those starting with #, and returns them unchanged, so digits inside a tag are
        /// never wrapped. "+12.5%" becomes "&lt;mspace=0.6em&gt;+12.5&lt;/mspace&gt;%".
        /// </summary>
        private static string TabularNumbers(string value)=>Regex.Replace(value,@"<(?:/?[a-zA-Z]|#)[^>]*>|[+−-]?\d+(?:[.,]\d+)?",match=>match.Value[0]=='<'?match.Value:"<mspace=0.6em>"+match.Value+"</mspace>");
        /// <summary>
        /// For each row name, every column is widened to the widest cell in it, so two "Stat" cells
        /// measuring 108 and 130 both end at 130. The column count comes from the first row, so
        /// every row under one name needs at least that many cells; the callers here pass a fixed
        /// count per name.
        /// </summary>
        private void AlignNumericColumns() {
            foreach(var rows in _numericRows.Values) for(int column=0;column<rows[0].Length;column++) {
                float width=rows.Max(cells=>cells[column].preferredWidth);
                foreach(var cells in rows) cells[column].minWidth=cells[column].preferredWidth=width;
            }
        }
        /// <summary>
        /// Cards go into the scroll content unless another parent is given.
        /// </summary>
        private RectTransform Card(string name,Color accent,RectTransform parent=null){return NornWidgets.Card(parent??_content,name,accent);}
        private RectTransform PerkCard(string name,PerkClass? kind){
            var card=Card(name,PerkTextStyle.ClassAccent(kind,NornWidgets.Gold));
            // Negative perks get a 3-unit accent bar, which sets them apart from other classes.
            // This step needs the card to have an Accent child.
            if(kind==PerkClass.Negative) (card.Find("Accent") as RectTransform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,3);
            return card;
        }
        /// <summary>
        /// Attaches a vertical scrollbar just outside the scroll view's right edge, 6 units wide
        /// between offsets 7 and 13. It fills from bottom to top and hides itself when the content
        /// fits.
        /// </summary>
        private void CreateScrollbar() { var bar=NornWidgets.Rect("Scrollbar",Scroll.transform); NornWidgets.Fill(bar,0,0,0,0); bar.anchorMin=new(1,0);bar.offsetMin=new(7,0);bar.offsetMax=new(13,0); NornWidgets.SurfaceAt(bar,NornWidgets.HeaderSurface); var handle=NornWidgets.Rect("Handle",bar); NornWidgets.Fill(handle); var graphic=NornWidgets.SurfaceAt(handle,Color.white); var scrollbar=bar.gameObject.AddComponent<Scrollbar>(); scrollbar.handleRect=handle; scrollbar.targetGraphic=graphic; scrollbar.direction=Scrollbar.Direction.BottomToTop; NornWidgets.StyleScrollbar(scrollbar); Scroll.verticalScrollbar=scrollbar; Scroll.verticalScrollbarVisibility=ScrollRect.ScrollbarVisibility.AutoHide; }

        /// <summary>
        /// Takes a time value that it does not read. It recomputes scale and size with the same
        /// formula as Show and redraws only when the parent size, window size or scale changed. The
        /// two formulas must stay identical, or Show would store a size that Animate never matches,
        /// and the panel would rebuild on every call.
        /// </summary>
        public void Animate(float time) {
            if (!Visible) return;
            float scale=NornUiMetrics.Scale(_parent.rect.size);
            Vector2 size=new(Mathf.Min(1000,Mathf.Max(1,(_parent.rect.width-28)/scale)),Mathf.Min(820,Mathf.Max(1,(_parent.rect.height-28)/scale)));
            // Goes through Show with the stored model. The fingerprint still matches, but the
            // changed size forces the full rebuild.
            if (_model!=null && (_parent.rect.size!=_lastParentSize || _lastSize!=size || !Mathf.Approximately(_lastScale,scale))) Show(_model,_german);
        }
        public void Hide() { if (Root) Root.gameObject.SetActive(false); }
        /// <summary>
        /// Hides first, so Visible reads false at once even though Destroy completes only at frame
        /// end.
        /// </summary>
        public void Dispose() { Hide(); if (Root) UnityEngine.Object.Destroy(Root.gameObject); }
        /// <summary>
        /// Produces a string rather than a hash. It concatenates the language, texts, diagnostics,
        /// native info, item identity fields, saved odds, each stat's values, and each perk's
        /// change, activity, saved values, quality scores and odds, plus the notes. Show compares
        /// it with the last one and skips rebuilding when they match, so any new model field drawn
        /// by the panel must be appended here or changes to it will not redraw an open panel.
        /// </summary>
        private static string Fingerprint(EquipmentComparisonModel model,bool german) {
            var value=new StringBuilder();
            value.Append(german).Append(model.Status).Append(model.Summary).Append(model.BaselineLabel);
            // Settings and the crafter flag are included because perk guidance reads the settings'
            // limits and the crafter line reads the flag.
            value.Append(Plugin.Settings.GetHashCode()).Append(FateUi.ShowCrafter);
            value.Append(model.CandidateDiagnostic.Status).Append(model.CandidateDiagnostic.Message).Append(model.BaselineDiagnostic.Status).Append(model.BaselineDiagnostic.Message);
            value.Append(model.CandidateNativeInfo).Append(model.BaselineNativeInfo);
            // Only items that are present contribute, and each adds its hash code, name, quality
            // and durability.
            foreach(var item in new[]{model.Candidate,model.Baseline}) if(item!=null) value.Append(item.GetHashCode()).Append(item.m_shared.m_name).Append(item.m_quality).Append(item.m_durability);
            foreach(var fate in new[]{model.CandidateFate,model.BaselineFate}) if(fate?.Odds!=null) value.Append(fate.Odds.ConfigurationFingerprint).Append(fate.Odds.RarityProbability);
            foreach(var stat in model.Stats) value.Append(stat.Id).Append(stat.Before).Append(stat.After).Append(stat.Note);
            foreach(var perk in model.Perks) {
                value.Append(perk.Id).Append(perk.DefinitionVersion).Append(perk.Change).Append(perk.BeforeActive).Append(perk.AfterActive);
                foreach(var roll in new[]{perk.Before,perk.After}) if(roll!=null) {
                    foreach(var saved in roll.Values) value.Append(saved.Key).Append(saved.Value);
                    foreach(var quality in roll.QualityScores) value.Append(quality.Key).Append(quality.Value);
                    if(roll.Odds!=null) {
                        value.Append("saved-odds").Append(roll.Odds.QualityOrBetterProbability).Append(roll.Odds.InclusionProbability).Append(roll.Odds.SelectionStep).Append(roll.Odds.SelectionStepProbability);
                        foreach(var odds in roll.Odds.ParameterQualityOrBetterProbabilities) value.Append(odds.Key).Append(odds.Value);
                    }
                }
            }
            foreach(var note in model.Notes) value.Append(note);
            return value.ToString();
        }
    }
}
