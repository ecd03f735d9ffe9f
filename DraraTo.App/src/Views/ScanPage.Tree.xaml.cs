/*
 * Turns the scan's found files into a navigable result tree and a filtered, sorted file list, and
 * handles the pause, stop and recover-all buttons. New files wait in _incoming until FlushIncoming
 * moves them into _all, and also straight into _view when no sort is chosen. RebuildTree groups
 * _all into path or category/extension nodes. Picking a node in ApplyTreeNode sets the folder,
 * category and extension filters, and RebuildView runs _all through InFolderScope and the sort
 * into _view. _suppressTreeSelection is raised around code that sets the tree selection, so
 * OnTreeSelectionChanged does not re-apply that node. _treeBuiltFor records the result count of
 * the last tree build.
 */
using DraraTo.App.Services;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32.SafeHandles;

namespace DraraTo.App.Views;

public sealed partial class ScanPage : Page
{
    private void OnPauseClick(object sender, RoutedEventArgs e)
    {
        if (_paused && _memoryPaused)
        {
            // The user asked for a resume after a memory-pause. Honour it only
            // if the memory is actually back above the floor; otherwise we'd
            // just hit the same pause one stride later and confuse the UI.
            if (!SystemMemory.TryRead(out var mem)
                || !MemoryPressurePolicy.CanResume(mem.Total, mem.Available, mem.CommitAvailable))
            {
                // Returning here leaves _paused set, so the page stays paused and the button keeps
                // offering resume.
                ShowInfo(InfoBarSeverity.Warning,
                    "Not enough memory to resume",
                    "Free more memory, or stop the scan and recover the results already found.");
                return;
            }
            // The memory flags are cleared and the tree timer restarted only after the memory
            // check passes; the shared toggle below then turns _paused off.
            _memoryPaused = false;
            _memoryPromptPending = false;
            _treeTimer.Start();
            ScanInfoBar.IsOpen = false;
        }
        // The UI state is toggled even when no engine exists yet; the engine calls are skipped
        // through the null-conditional.
        _paused = !_paused;
        if (_paused) _engine?.Pause.Pause(); else _engine?.Pause.Resume();
        PauseIcon.Glyph = _paused ? "\uE768" : "\uE769";
        PauseText.Text = _paused ? _s["scan.action.resume"] : _s["scan.action.pause"];
        ToolTipService.SetToolTip(PauseButton, _paused ? _s["scan.action.resume"] : _s["scan.action.pause"]);
        StatusTitle.Text = ScanPhaseTitle();
        // The taskbar mirrors the page state: paused, an indeterminate bar, or the bar's current
        // value.
        if (_paused)
        {
            ScanStatusText.Text = _s["scan.status.pausedDetail"];
            Main?.Taskbar.SetPaused();
        }
        else if (ScanProgressBar.IsIndeterminate)
        {
            Main?.Taskbar.SetIndeterminate();
        }
        else
        {
            Main?.Taskbar.SetValue(ScanProgressBar.Value);
        }
    }

    private void OnStopClick(object sender, RoutedEventArgs e)
    {
        // The pause is lifted before cancelling, so the engine is not left paused when the token
        // fires.
        _paused = false;
        _engine?.Pause.Resume();
        _scanCts?.Cancel();
        ScanStatusText.Text = _s["scan.status.stopping"];
    }

    private void OnRecoverAllClick(object sender, RoutedEventArgs e)
    {
        // With an empty view nothing is ticked and the recovery flow is not opened.
        if (_view.Count == 0) return;
        // Tick every visible file, then run the normal recovery flow — it
        // handles the destination picker and the confirmation summary.
        foreach (var vm in _view.ToList()) { SetChecked(vm, true); }
        UpdateResultsSummary();
        OnRecoverSelectedClick(sender, e);
    }

    private void OnTreeTabClick(object sender, RoutedEventArgs e)
    {
        // Only a click from PathTab selects the path view; any other sender selects the type view.
        var pathView = ReferenceEquals(sender, PathTab);
        PathTab.IsChecked = pathView;
        TypeTab.IsChecked = !pathView;
        _treeFolderFilter = null;
        _categoryFilter = null;
        _extensionFilter = null;
        // Setting -1 defeats the count check in RebuildTree, which would otherwise skip the
        // rebuild because the result count has not changed.
        _treeBuiltFor = -1;
        RebuildTree();
        RebuildView();
    }

    /// <summary>Builds the result tree: the folder structure in the path tab,
    /// or category → extension in the type tab, with counts and sizes, plus
    /// pinned nodes for the current scope.</summary>
    private void RebuildTree()
    {
        // The cache key is the result count alone, so anything that changes the tree's shape
        // without adding files must reset _treeBuiltFor first.
        if (_treeBuiltFor == _all.Count) return;   // nothing new since the last build
        _treeBuiltFor = _all.Count;
        var root = new ResultTreeNode
        {
            Name = _currentTarget?.DisplayName.Split('·')[0].Trim() ?? "All files",
            IsRoot = true,
            IsExpanded = true,
            Count = _all.Count,
            SizeBytes = _all.Sum(v => v.SizeBytes),
        };

        if (PathTab.IsChecked == true)
        {
            // Real path-based tree (Windows-style).
            var byPath = new Dictionary<string, ResultTreeNode>(StringComparer.OrdinalIgnoreCase)
            {
                [""] = root,
            };
            foreach (var vm in _all)
            {
                // For Folder "\Users\Public\Docs" the parts are Users, Public, Docs and the keys
                // become "\Users", "\Users\Public", "\Users\Public\Docs"; each ancestor is
                // counted, so a folder's totals include everything beneath it.
                var parts = vm.Folder.Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
                var node = root;
                var path = "";
                foreach (var part in parts)
                {
                    path = path.Length == 0 ? "\\" + part : path + "\\" + part;
                    if (!byPath.TryGetValue(path, out var child))
                    {
                        child = new ResultTreeNode
                        {
                            Name = part,
                            FolderPath = path,
                            IsExpanded = path.Count(c => c == '\\') <= 1,
                        };
                        byPath[path] = child;
                        node.AddChild(child);
                    }
                    child.Count++;
                    child.SizeBytes += vm.SizeBytes;
                    node = child;
                }
            }
        }
        else
        {
            // Categories are grouped by key; within each, extensions go biggest count first, with
            // ties broken by ordinal name.
            foreach (var category in _all.GroupBy(v => v.Category).OrderBy(g => g.Key))
            {
                var catNode = new ResultTreeNode
                {
                    Name = FileCategories.DisplayName(category.Key),
                    Category = category.Key,
                    Count = category.Count(),
                    SizeBytes = category.Sum(v => v.SizeBytes),
                };
                foreach (var ext in category
                    .GroupBy(v => v.Extension)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key, StringComparer.Ordinal))
                {
                    // Every child carries its own category so a recovered file's
                    // breadcrumb / curated icon resolve instead of all lumping
                    // into whichever category owned the first-built node.
                    catNode.AddChild(new ResultTreeNode
                    {
                        Name = ext.Key.Length == 0 ? "(no extension)" : ext.Key,
                        Category = category.Key,
                        Extension = ext.Key,
                        Count = ext.Count(),
                        SizeBytes = ext.Sum(v => v.SizeBytes),
                    });
                }
                root.AddChild(catNode);
            }
        }
        // The root has no Category, so its category children are re-sorted by display name here,
        // while each category node keeps its extensions in count order.
        SortChildren(root);

        var pinned = new List<ResultTreeNode>();
        ResultTreeNode? scopedNode = null;
        if (_folderFilter is { } scope)
        {
            // The live navigation scope is present from the first tiles, before
            // any file has been found. It reuses the normal path filter, and
            // when the same result appears later MergeFrom updates its counters
            // in place, preserving expansion/selection state.
            var label = scope.EndsWith(@"\$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
                ? "Recycle Bin"
                : scope.Split('\\', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? scope;
            var currentFiles = _all.Where(v => MatchesScope(v, scope)).ToList();
            scopedNode = new ResultTreeNode
            {
                Name = label,
                FolderPath = scope,
                IsPinned = true,
                Count = currentFiles.Count,
                SizeBytes = currentFiles.Sum(v => v.SizeBytes),
            };
            // In the path tab the pinned scope gets fresh copies of the matching folder's direct
            // children only, with their counters but none of their descendants.
            if (PathTab.IsChecked == true && FindNode(root, scope) is { } scopedFolder)
            {
                foreach (var child in scopedFolder.Children)
                {
                    scopedNode.AddChild(new ResultTreeNode
                    {
                        Name = child.Name,
                        FolderPath = child.FolderPath,
                        Count = child.Count,
                        SizeBytes = child.SizeBytes,
                    });
                }
            }
            pinned.Add(scopedNode);

            // Deep-scan results are recognised by the "\Deep scan" folder prefix, and their pinned
            // node is only offered while a live scope exists.
            var deep = _all.Where(v => v.Folder.StartsWith(@"\Deep scan", StringComparison.OrdinalIgnoreCase)).ToList();
            if (deep.Count > 0)
            {
                var deepNode = new ResultTreeNode
                {
                    Name = "Deep scan",
                    FolderPath = @"\Deep scan",
                    IsPinned = true,
                    Count = deep.Count,
                    SizeBytes = deep.Sum(v => v.SizeBytes),
                };
                // Mirror the deep folders into the path tab too, so they can be
                // browsed like any other folder.
                if (PathTab.IsChecked == true && FindNode(root, @"\Deep scan") is { } deepFolder)
                {
                    foreach (var child in deepFolder.Children)
                    {
                        deepNode.AddChild(new ResultTreeNode
                        {
                            Name = child.Name,
                            FolderPath = child.FolderPath,
                            Count = child.Count,
                            SizeBytes = child.SizeBytes,
                        });
                    }
                }
                pinned.Add(deepNode);
            }
        }

        // The full tree is always the last pinned entry; the merge below and OnShowAllClick both
        // read it as displayed[^1].
        pinned.Add(root);

        // Same result set as the displayed tree: merge counters and insert only
        // genuinely new children. Rebuilding the TreeView on every batch would
        // collapse nodes and steal selection while the WinUI virtualizer is
        // still firing property/selection callbacks.
        if (FolderTree.ItemsSource is List<ResultTreeNode> displayed
            && _shownTreeIsPath == (PathTab.IsChecked == true)
            && displayed.Count == pinned.Count
            && displayed.Zip(pinned).All(p => p.First.Key == p.Second.Key))
        {
            for (var i = 0; i < pinned.Count; i++) displayed[i].MergeFrom(pinned[i]);
            var same = _currentNode;
            // If the current node is no longer in the displayed tree, it is resolved again from
            // the active filters inside the full tree, falling back to its root.
            if (same is not null && !IsInTree(displayed, same))
                same = FindCurrentNode(displayed[^1]) ?? displayed[^1];
            _currentNode = same ?? displayed[^1];
            UpdateTiles();
            UpdateScopeLabel();
            return;
        }

        // On a full replacement the back history is cleared, because its entries point at nodes
        // that are no longer shown.
        _shownTreeIsPath = PathTab.IsChecked == true;
        _history.Clear();
        foreach (var item in pinned) item.IsExpanded = true;
        FolderTree.ItemsSource = pinned;
        // On a build with a live scope and no tree or category choice yet, the scope becomes the
        // tree filter and its node is selected without running the selection handler.
        if (scopedNode is not null && _treeFolderFilter is null &&
            _categoryFilter is null)
        {
            _treeFolderFilter = scopedNode.FolderPath;
            _suppressTreeSelection = true;
            try { FolderTree.SelectedItem = scopedNode; }
            catch (Exception ex) { _log.Error("Could not pre-select the scoped folder in the tree", ex); }
            finally { _suppressTreeSelection = false; }
        }
        // The scoped node stays current only while the tree filter still equals its path;
        // otherwise the filters pick the node in the full tree.
        _currentNode = scopedNode is not null && _treeFolderFilter == scopedNode.FolderPath ? scopedNode : FindCurrentNode(root) ?? root;
        UpdateTiles();
        UpdateScopeLabel();
    }

    /// <summary>
    /// A depth-first search by reference, not by name or Key.
    /// </summary>
    private static bool IsInTree(IEnumerable<ResultTreeNode> nodes, ResultTreeNode target)
    {
        foreach (var n in nodes)
            if (ReferenceEquals(n, target) || IsInTree(n.Children, target)) return true;
        return false;
    }

    /// <summary>A scoped search merges into the new result tree; keep the user
    /// inside the same logical folder instead of snapping back to the full scan.</summary>
    private ResultTreeNode? FindCurrentNode(ResultTreeNode root)
    {
        if (_categoryFilter is { } category)
        {
            // Extension children also carry a Category, so requiring a null Extension picks the
            // category node itself; a missing extension falls back to that node, and a missing
            // category gives null.
            var categoryNode = root.Children.FirstOrDefault(c => c.Category == category && c.Extension is null);
            string? ext = _extensionFilter;
            return ext is null ? categoryNode : categoryNode?.Children.FirstOrDefault(e => e.Extension == ext) ?? categoryNode;
        }
        // FindNode returns null for a vanished folder, and callers then fall back to the root.
        return _treeFolderFilter is { } path ? FindNode(root, path) : root;
    }

    private void UpdateTiles()
    {
        var node = _currentNode;
        // Up is disabled on top-level nodes, since they have no parent.
        UpButton.IsEnabled = node?.Parent is not null;
        HistoryBackButton.IsEnabled = _history.Count > 0;
        if (node is not null)
        {
            ResultsHeading.Text = node.Name;
            CrumbIcon.Glyph = node.Glyph;
            CrumbIcon.Foreground = node.IconBrush;
            ShowShellIcon(CrumbIcon, CrumbShellIcon, node.ShellIcon);
        }

        ApplyViewMode();
        // The details pane describes the node only while no file is selected in the list.
        if (ResultsListView.SelectedItem is null)
        {
            ShowNodeDetails(node);
        }
    }

    private string NodeSummaryText()
    {
        var node = _currentNode;
        if (node is null) return _s["scan.preview.hint"];
        // The result is three lines: the breadcrumb, then the file count with thousands separators
        // and the formatted size joined by '·', then the hint after a blank line.
        return $"{node.Breadcrumb}\n{node.Count:N0} {_s["scan.files"]} · {AppServices.FormatBytes(node.SizeBytes)}\n\n{_s["scan.preview.hint"]}";
    }

    private void OnViewModeClick(object sender, RoutedEventArgs e)
    {
        // A missing or non-numeric Tag keeps the previous mode, but the view is reapplied either
        // way.
        if (sender is FrameworkElement { Tag: string tag } && int.TryParse(tag, out var mode))
        {
            _viewMode = mode;
        }
        ApplyViewMode();
    }

    private void OnUpClick(object sender, RoutedEventArgs e)
    {
        var parent = _currentNode?.Parent;
        if (parent is null) return;
        // Entries equal to the parent are popped off the top of the stack, so Back does not return
        // to the folder Up just opened; only consecutive matches at the top are removed.
        while (_history.Count > 0 && ReferenceEquals(_history.Peek(), parent))
        {
            _history.Pop();
        }
        ApplyTreeNode(parent);
        SyncTreeSelection(parent);
        HistoryBackButton.IsEnabled = _history.Count > 0;
    }

    private void SyncTreeSelection(ResultTreeNode node)
    {
        // Expand the path down to the node, then select it without
        // re-triggering the selection handler.
        for (var p = node.Parent; p is not null; p = p.Parent) p.IsExpanded = true;
        _suppressTreeSelection = true;
        try { FolderTree.SelectedItem = node; }
        catch (Exception ex) { _log.Error("Tree selection sync failed", ex); }
        finally { _suppressTreeSelection = false; }
    }

    /// <summary>
    /// The path is walked segment by segment with case-insensitive name matches; an empty path or
    /// "\" returns the root itself.
    /// </summary>
    private static ResultTreeNode? FindNode(ResultTreeNode root, string folderPath)
    {
        var node = root;
        foreach (var part in folderPath.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            var child = node.Children.FirstOrDefault(
                c => string.Equals(c.Name, part, StringComparison.OrdinalIgnoreCase));
            if (child is null)
            {
                return null;
            }
            // Each ancestor passed is expanded as a side effect, even when a later segment is not
            // found and null is returned.
            node.IsExpanded = true;
            node = child;
        }
        return node;
    }

    private void UpdateScopeLabel()
    {
        // Without a scan target the label is left as it is.
        if (_currentTarget is null)
        {
            return;
        }
        var deep = ScanModeRadios.SelectedIndex == 1;
        // A search takes precedence over a category filter, and a category filter over a folder
        // filter; the tree folder filter is preferred to the live scope.
        var scope = SearchBox is { Text: { Length: > 0 } search } && !string.IsNullOrWhiteSpace(search)
            ? "all recovered files"
            : _categoryFilter is { } category
            ? FileCategories.DisplayName(category) + (_extensionFilter is { Length: > 0 } ext ? " / " + ext : "")
            : _treeFolderFilter ?? _folderFilter ?? "";
        // This gives text like "D: · <mode> · only Pictures / .jpg", with the mode name taken from
        // the localized strings.
        ScanTargetLabel.Text = _currentTarget.DisplayName + " · " + (deep ? _s["scan.mode.deep"] : _s["scan.mode.quick"])
            + (scope.Length == 0 ? "" : " · only " + scope);
    }

    private void OnShowAllClick(object sender, RoutedEventArgs e)
    {
        // Every filter is cleared and each filter combo returns to its first entry.
        _folderFilter = null;
        _treeFolderFilter = null;
        _categoryFilter = null;
        _extensionFilter = null;
        SearchBox.Text = "";
        SizeFilterCombo.SelectedIndex = 0;
        DateFilterCombo.SelectedIndex = 0;
        SourceFilterCombo.SelectedIndex = 0;
        TagFilterCombo.SelectedIndex = 0;
        GoodOnlyCheck.IsChecked = false;
        _suppressTreeSelection = true;
        try
        {
            // The last entry is the full result set; it is selected under suppression, so the
            // handler does not re-apply it before RebuildView below.
            if (FolderTree.ItemsSource is List<ResultTreeNode> roots && roots.Count > 0)
            {
                _currentNode = roots[^1]; // the full result set
                FolderTree.SelectedItem = _currentNode;
                UpdateTiles();
            }
        }
        finally { _suppressTreeSelection = false; }
        UpdateScopeLabel();
        RebuildView();
    }

    /// <summary>Path folders sort by name so File Explorer can be followed, but
    /// a category → extension leaf keeps its count ordering (biggest bucket
    /// first) so named-ness doesn't bury the file types that were actually found.</summary>
    private static void SortChildren(ResultTreeNode node)
    {
        // A leaf has nothing to sort, and a node with a Category stops the recursion so its
        // extension children keep their count order.
        if (node.Children.Count == 0) return;
        if (node.Category is not null) return;
        var sorted = node.Children.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // The same Children collection is cleared and refilled instead of being replaced.
        node.Children.Clear();
        foreach (var child in sorted) { node.Children.Add(child); SortChildren(child); }
    }

    private void OnTreeItemInvoked(TreeView sender, TreeViewItemInvokedEventArgs args)
    {
        // The invoked item may be the node itself or a TreeViewNode wrapping it; anything else
        // gives null, which ApplyTreeNode ignores.
        var node = args.InvokedItem as ResultTreeNode
            ?? (args.InvokedItem as TreeViewNode)?.Content as ResultTreeNode;
        ApplyTreeNode(node);
    }

    private void OnTreeSelectionChanged(TreeView sender, TreeViewSelectionChangedEventArgs args)
    {
        // Selection changes made by code in this class are ignored here, so they do not re-apply
        // the node.
        if (_suppressTreeSelection) return;
        ApplyTreeNode(args.AddedItems.OfType<ResultTreeNode>().FirstOrDefault() ?? sender.SelectedItem as ResultTreeNode);
    }

    private void ApplyTreeNode(ResultTreeNode? node)
    {
        if (node is null) return;
        // Choosing any node that is not pinned drops the live scope; the full-tree root is not
        // marked pinned, so choosing it clears both folder filters.
        if (!node.IsPinned)
        {
            _folderFilter = null;
        }
        _treeFolderFilter = node.IsRoot ? null : node.FolderPath;
        _categoryFilter = node.Category;
        _extensionFilter = node.Extension;
        _currentNode = node;
        UpdateTiles();
        UpdateScopeLabel();
        RebuildView();
    }

    private void ResetResults()
    {
        // Background tagging is cancelled and every result collection is emptied; the tree and the
        // filters are not touched here.
        _tagCts?.Cancel();
        _all.Clear();
        _incoming.Clear();
        _view.Clear();
        _checked.Clear();
        _checkedBytes = 0;
        _history.Clear();
        SearchingText.Text = "";
        ClearPreview();
        UpdateResultsSummary();
    }

    private void FlushIncoming()
    {
        if (_incoming.Count == 0) return;
        // The search query is parsed once per batch, not once per file.
        var query = FileSearchQuery.Parse(SearchBox.Text);
        var unsorted = SortComboBox.SelectedIndex == 0;
        foreach (var vm in _incoming)
        {
            _all.Add(vm);
            // Without a sort order new files can simply be appended to the view.
            if (unsorted && query.Matches(vm.Model) && InFolderScope(vm))
            {
                _view.Add(vm);
            }
        }
        var last = _incoming[^1];
        // A root-level file (Folder "\") shows just its name; otherwise the folder and a backslash
        // come first, as in "\Users\a.txt".
        SearchingText.Text = "Searching: " + (last.Folder.Length > 1 ? last.Folder + "\\" : "") + last.Name;
        _incoming.Clear();
        // Unsorted views are refreshed at once; sorted ones wait for _filterTimer, which is
        // started only when it is not already running, so a burst of batches leads to one re-sort.
        if (unsorted)
        {
            RebuildContent();
        }
        else if (!_filterTimer.IsRunning)
        {
            _filterTimer.Start();
        }
        UpdateResultsSummary();
    }

    private void RebuildView()
    {
        var query = FileSearchQuery.Parse(SearchBox.Text);
        IEnumerable<RecoveredFileViewModel> items = _all.Where(v => query.Matches(v.Model) && InFolderScope(v));
        // Indexes 1 to 5 are name, folder then name, size largest first, modified newest first and
        // confidence; 0 or any other index keeps the order in _all. A missing Modified date sorts
        // as oldest.
        items = SortComboBox.SelectedIndex switch
        {
            1 => items.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase),
            2 => items.OrderBy(v => v.Folder, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase),
            3 => items.OrderByDescending(v => v.SizeBytes),
            4 => items.OrderByDescending(v => v.Modified ?? DateTime.MinValue),
            5 => items.OrderBy(v => v.Confidence)
                      .ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase),
            _ => items,
        };
        _view.ReplaceAll(items);
        RebuildContent();
        UpdateResultsSummary();
    }

    private bool InFolderScope(RecoveredFileViewModel vm)
    {
        // The good-only check and the result filters apply even during a search; only the tree
        // scope is bypassed by one.
        if (GoodOnlyCheck.IsChecked == true && vm.Confidence != RecoveryConfidence.Good) return false;
        if (!PassesResultFilters(vm)) return false;
        // A search looks through every recovered file, whatever the tree scope.
        if (SearchBox is not null && !string.IsNullOrWhiteSpace(SearchBox.Text)) return true;
        if (_categoryFilter is { } category && vm.Category != category) return false;
        if (_extensionFilter is { } ext && vm.Extension != ext) return false;
        // The tree folder filter takes the place of the live scope when both are set.
        var scope = _treeFolderFilter ?? _folderFilter;
        return scope is null || MatchesScope(vm, scope);
    }

    private static string NormalizeFolder(string path)
    {
        // "Users//Photos/" becomes "Users\\Photos\", then "Users\Photos\", then "Users\Photos" and
        // finally "\Users\Photos"; empty input or only slashes gives "\".
        var folder = path.Replace('/', '\\').Trim();
        while (folder.Contains(@"\\", StringComparison.Ordinal))
        {
            folder = folder.Replace(@"\\", @"\");
        }
        folder = folder.TrimEnd('\\');
        if (folder.Length == 0) return @"\";
        return folder.StartsWith('\\') ? folder : @"\" + folder;
    }
}
