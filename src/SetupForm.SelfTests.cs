/*
 * Self-test routines on the setup form that drive its real controls and throw an Exception with a
 * description on the first failed check. They cover search filtering and group collapse state,
 * compact and wide layouts, Ukrainian mod-count wording, the preset and saved selection, badges,
 * filter toggles, exclusive options and background utility runs. Most tests change filters, checks
 * or window size and then put them back, so tests run one after another see the normal tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

internal partial class SetupForm : LauncherWindow
{
    public void TestCompactLayoutAndUtilities()
    {
        // Clears the filter so the tree starts from every group, then collapses the first group.
        // The next steps check that this collapsed state, looked up by GroupKey, survives a search
        // and a clear.
        FilterMods("");
        var first=list.Nodes[0]; first.Collapse();
        var key=GroupKey(first);
        FilterMods("лампа"); FilterMods("");
        if(list.Nodes.Cast<TreeNode>().Single(n=>GroupKey(n)==key).IsExpanded) throw new Exception("Collapsed group not restored");
        FilterMods("no-match-xyz");
        // A query that matches nothing must show the emptyMods label with its explanation text,
        // checked through the control's own visibility.
        if(!OwnVisible(emptyMods) || !emptyMods.Text.Contains("Модів не знайдено")) throw new Exception("Empty search explanation missing");
        FilterMods("");
        // At 1320x700 every visible button must fit inside the client area.
        var oldSize=ClientSize; ClientSize=new Size(1320,700); updateLayout();
        foreach(var button in Controls.OfType<Button>().Where(OwnVisible))
            if(button.Bottom>ClientSize.Height || button.Right>ClientSize.Width) throw new Exception("Compact action outside viewport: "+button.Text);
        var search=Controls.OfType<HintTextBox>().Single();
        // If the search box is above the list, its bottom must not cross the list's top; otherwise
        // the list's bottom must not cross the search box's top. The picture must also fit inside
        // its parent.
        if((search.Top<list.Top ? search.Bottom>list.Top : list.Bottom>search.Top) || picture.Bottom>picture.Parent.ClientSize.Height) throw new Exception("Compact panels overlap: list "+list.Bottom+" search "+Controls.OfType<HintTextBox>().Single().Top+" pic "+picture.Bottom+"/"+picture.Parent.ClientSize.Height);
        int fontCount=layoutFonts.Count; var shellTitle=Controls.Cast<Control>().First(control=>Equals(control.Tag,"main-title")); var oldFont=shellTitle.Font;
        // Runs 500 layout passes. The layoutFonts cache must not grow, and the title must keep the
        // same Font instance, which shows fonts are reused rather than created on each pass.
        for(int i=0;i<500;i++) updateLayout();
        if(layoutFonts.Count!=fontCount || !ReferenceEquals(oldFont,shellTitle.Font)) throw new Exception("Compact fonts not reused");
        Engine.RenderPreview(this,Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"installer-compact-preview.png"));
        ClientSize=oldSize; updateLayout();
        int ticks=0;
        int uiThread=Thread.CurrentThread.ManagedThreadId;
        // A 15 ms UI timer counts ticks only on the UI thread. A tick on any other thread sets the
        // count to -1000, so the later ticks>=2 check fails.
        using(var timer=new System.Windows.Forms.Timer{Interval=15}){
        timer.Tick+=delegate{ if(Thread.CurrentThread.ManagedThreadId!=uiThread) ticks=-1000; else if(ticks>=0) ticks++; };
        timer.Start();
        // The worker sleeps 450 ms and returns 7. Straight after the call the form must already be
        // busy, with install disabled.
        var completed=RunUtilityAsync<int>("Тест фонової роботи",delegate{Thread.Sleep(450);return 7;});
        if(!utilityBusy || install.Enabled) throw new Exception("Busy state missing");
        // Calls OnFormClosing directly with a user close; while busy it must set Cancel.
        var closing=new FormClosingEventArgs(CloseReason.UserClosing,false); OnFormClosing(closing); if(!closing.Cancel) throw new Exception("Busy operation can close");
        var deadline=DateTime.UtcNow.AddSeconds(15);
        // Pumps messages with DoEvents for up to 15 seconds. It needs both the task to finish and
        // at least two timer ticks, which proves the UI kept running while the worker slept.
        while((!completed.IsCompleted || ticks<2) && DateTime.UtcNow<deadline){Application.DoEvents();Thread.Sleep(2);}
        if(!completed.IsCompleted || completed.Result!=7 || ticks<2 || utilityBusy || !install.Enabled) throw new Exception("Background utility blocked UI or failed restoration: completed="+completed.IsCompleted+" result="+(completed.IsCompleted&&!completed.IsFaulted?completed.Result:-1)+" ticks="+ticks+" busy="+utilityBusy+" install="+install.Enabled+" compatible="+gameCompatible+" installing="+installing+" update="+(updatePanel!=null && updatePanel.Visible));
        timer.Stop();
        }
        // A worker that throws must still clear the busy flag and enable install again.
        var failed=RunUtilityAsync<int>("Тест помилки",delegate{throw new IOException("fixture");});
        var failDeadline=DateTime.UtcNow.AddSeconds(15); while(!failed.IsCompleted && DateTime.UtcNow<failDeadline){Application.DoEvents();Thread.Sleep(2);}
        if(!failed.IsFaulted || utilityBusy || !install.Enabled) throw new Exception("Failed worker left actions disabled");
        // Reads the faulted task's Exception so the fault counts as observed.
        GC.KeepAlive(failed.Exception); FilterMods("");
    }

    /// <summary>
    /// The first run must select exactly the preset nodes, no more and no fewer, and the selection
    /// must not be empty.
    /// </summary>
    public void TestFirstRunPreset()
    { if(SelectedNodes().Count()==0 || SelectedNodes().Count()!=allNodes.Count(InPreset) || SelectedNodes().Any(n=>!InPreset(n))) throw new Exception("First run must start with the GarmeTix preset");
      if(!SelectedNodes().Any(n=>((string)((XElement)n.Tag).Attribute("id")).StartsWith("oldskool.invitesMgr"))
         || !SelectedNodes().Any(n=>(string)((XElement)n.Tag).Attribute("id")=="garmetix-sight"))
        throw new Exception("Preset must include the GarmeTix sight and include invites manager (preset = Renrenor, 18.11)"); }

    /// <summary>
    /// Compares ids through Engine.SelectionKey, so any id that maps to the same key as the saved
    /// one passes.
    /// </summary>
    public void TestSavedSelection(string id)
    { if(SelectedNodes().Count()!=1 || Engine.SelectionKey((string)((XElement)SelectedNodes().Single().Tag).Attribute("id"))!=Engine.SelectionKey(id)) throw new Exception("Saved selection restoration failed"); }

    /// <summary>
    /// Shows the form fully transparent with the list disabled, then pumps messages. After that the
    /// folder path must have no selected text and must not hold focus.
    /// </summary>
    public void TestFolderFocus(string gameRoot)
    { folder.Text=gameRoot; folder.SelectAll(); list.Enabled=false; Opacity=0; Show(); Application.DoEvents(); list.Enabled=true;
      if(folder.SelectionLength!=0 || folder.Focused) throw new Exception("Folder path must not be highlighted on startup"); Hide(); Opacity=1; }

    public void TestCounts()
    { foreach(var expected in new Dictionary<int,string>{{0,"0 модів"},{1,"1 мод"},{2,"2 моди"},{4,"4 моди"},{5,"5 модів"},{11,"11 модів"},{12,"12 модів"},{14,"14 модів"},{21,"21 мод"},{22,"22 моди"},{25,"25 модів"},{111,"111 модів"},{112,"112 модів"}}) if(ModCount(expected.Key)!=expected.Value) throw new Exception("Ukrainian mod count failed");
      foreach(var node in allNodes) node.Checked=false;
      var first=allNodes.First(item=>(string)((XElement)item.Tag).Attribute("id")=="garmetix-sight");
      // Moving the tree selection only previews a node and must not check it or add it to
      // SelectedNodes.
      list.SelectedNode=first; if(first.Checked || SelectedNodes().Any()) throw new Exception("Preview must not select install");
      first.Checked=true; var category=list.Nodes.Cast<TreeNode>().Single(item=>item.Text=="Приціли");
      // The total counts every mod in the category, so it stays the same after filtering.
      string all="1/"+allNodes.Count(item=>(string)((XElement)item.Tag).Attribute("category")=="Приціли");
      if(GroupCount(category)!=all || install.Text!="Встановити 1 мод") throw new Exception("Selected mod counts out of sync");
      FilterMods("Реальне коло"); category=list.Nodes.Cast<TreeNode>().Single(item=>item.Text=="Приціли");
      if(GroupCount(category)!=all || !first.Checked) throw new Exception("Filtered category counts lost hidden selection"); FilterMods("");
      // With nothing checked, the install button text carries no count.
      first.Checked=false; if(!install.Text.Equals("Встановити")) throw new Exception("Cleared CTA count failed"); }

    public void TestPartsAndReset()
    { var sight=allNodes.First(item=>(string)((XElement)item.Tag).Attribute("id")=="garmetix-sight"); sight.Checked=true;
      // Turns on the selected-only and recent filters, then resets them. The reset must clear both
      // flags and the query, keep the sight checked, and show every component again.
      ClickForTest(selectedFilter); ClickForTest(recentFilter); ClickForTest(resetFilters);
      if(onlySelected || onlyRecent || searchQuery.Length!=0 || !sight.Checked || list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Count(item=>item.Tag is XElement)!=components.Count)
        throw new Exception("Reset filters must preserve selection");
      list.SelectedNode=sight;
      var badges=picture.Parent.Controls.OfType<PillBadge>().ToArray();
      // Reads the badge's own visibility instead of Visible, and fails if any badge is shown
      // while the sight is previewed.
      if(badges.Any(OwnVisible))
        throw new Exception("Retired INQ sight mode pills shown for GarmeTix sight");
      sight.Checked=false; }

    public void TestBadgesAndFilters()
    {
        // RecentVersion must reject text that cannot be parsed and also an old version.
        if(RecentVersion("bad") || RecentVersion("0.1.0")) throw new Exception("Badge version window failed");
        // Each credited author must appear in CreditDescription, and the raw description must not
        // also contain its own "Розробник:" line.
        foreach(var component in components.Where(component=>component.Attribute("author")!=null))
            if(!CreditDescription(component).Contains((string)component.Attribute("author")) || ((string)component.Attribute("description")).Contains("Розробник:"))
                throw new Exception("Author credit missing or duplicated");
        // Dates are ordered as strings, which matches date order only when all values use the
        // yyyy-MM-dd form.
        var newest=components.Where(component=>component.Attribute("addedDate")!=null).OrderByDescending(component=>(string)component.Attribute("addedDate")).First();
        var tweaks=components.First(component=>(string)component.Attribute("id")=="tweaker-Clouds");
        if(!ModLabels(newest).Contains("Новий") || !ModLabels(tweaks).Contains("Потрібен перезапуск")) throw new Exception("New mod badges missing");
        // Works on a copy of the element, so setting updatedDate to today does not change the
        // loaded components.
        var updated=new XElement(components.First(component=>(string)component.Attribute("id")=="session-statistics"));
        updated.SetAttributeValue("updatedDate",DateTime.Today.ToString("yyyy-MM-dd"));
        if(!ModLabels(updated).Contains("Оновлено")) throw new Exception("Updated configuration badge missing");
        ClickForTest(recentFilter);
        // The recent filter must show exactly the components that IsRecent counts as recently
        // added or updated.
        if(!onlyRecent || list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Count(node=>node.Tag is XElement)!=components.Count(component=>IsRecent(component,"added") || IsRecent(component,"updated"))) throw new Exception("Recent mods filter failed");
        FilterMods("no-match-xyz");
        if(list.Nodes.Count!=0) throw new Exception("Recent mods search failed");
        FilterMods("");
        ClickForTest(recentFilter);
        if(onlyRecent || list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Count(node=>node.Tag is XElement)!=components.Count) throw new Exception("Recent mods filter reset failed");
        foreach(var node in allNodes) node.Checked=false;
        // Picks the node in the "players-hp" exclusive group. Checking a sibling option tagged
        // with a string must uncheck it and leave SelectedNodes empty.
        var noChanges=allNodes.First(node=>(string)((XElement)node.Tag).Attribute("exclusive")=="players-hp");
        noChanges.Checked=true;
        var childOption=Descendants(noChanges.Parent).First(node=>node.Tag is string);
        childOption.Checked=true;
        if(noChanges.Checked || SelectedNodes().Any()) throw new Exception("No changes variant failed");
        noChanges.Checked=true;
        ClickForTest(selectedFilter);
        // With only the one checked node, the selected-only view must show exactly one mod node.
        if(!onlySelected || list.Nodes.Cast<TreeNode>().SelectMany(Descendants).Count(node=>node.Tag is XElement)!=1) throw new Exception("Selected-only filter failed");
        FilterMods("no-match-xyz");
        // A search that hides the checked node must not uncheck it.
        if(list.Nodes.Count!=0 || !noChanges.Checked) throw new Exception("Selected-only search lost selection");
        FilterMods("");
        ClickForTest(selectedFilter);
        if(onlySelected || !noChanges.Checked) throw new Exception("Selected-only reset failed");
        noChanges.Checked=false;
        // A mod with no preview images must hide the picture, its caption and both arrow buttons.
        var emptyPreview=allNodes.First(node=>(string)((XElement)node.Tag).Attribute("id")=="tweaker-Clouds");
        list.SelectedNode=emptyPreview;
        if(picture.Visible || previewLabel.Visible || previousPicture.Visible || nextPicture.Visible) throw new Exception("Empty preview must be hidden");
        // At 1920x1080 the list font must grow past its compact size, the list must be at least
        // 650 wide, and the description must stay at or below 1200.
        var wide=ClientSize; float compactFont=list.Font.Size; ClientSize=new Size(1920,1080); updateLayout();
        if(list.Font.Size<=compactFont || list.Width<650 || description.Width>1200) throw new Exception("Adaptive layout failed");
        ClientSize=wide; updateLayout();
    }
}
