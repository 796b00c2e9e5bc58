using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.System;
using GenieTake.App.ViewModels;
using GenieTake.Core;
using GenieTake.Core.Capture;
using GenieTake.Core.Pipeline;
using GenieTake.Core.Settings;
using GenieTake.Core.Variation;

namespace GenieTake.App;

// The application window: a settings panel beside the candidate preview. On close it
// shuts the shared app state down.
public sealed partial class MainWindow : Window
{
	public MainWindow()
	{
		InitializeComponent();
		// Each of these three subscriptions is removed in OnClosed, so the shared app state does
		// not keep calling into a closed window.
		GenieApp.Shared.CandidateSessionChanged += OnCandidateSessionChanged;
		GenieApp.Shared.SubjectChanged += OnSubjectChanged;
		GenieApp.Shared.Progress.PropertyChanged += OnProgressChanged;
		Closed += OnClosed;
		// The hotkey list is static (from HotkeyModel.All); size the shared list box to it
		// once. The panel is vertically scrollable, so 4 rows × ~30px fits without clipping.
		KeyFilterList.SelectionMode = ListViewSelectionMode.None;
		KeyFilterList.MaxHeight = 4 * 30;
		KeyFilterList.ItemTemplate = CreateHotkeyRowTemplate();
		KeyFilterList.ItemsSource = GenieApp.Shared.Hotkeys.Rows;
	}

	/// <summary>
	/// Hide/show the window without freeing it. A shown window re-asserts its
	/// size/on-screen position — see Ensure_CandidatePanel_Sized_And_In_View.
	/// </summary>
	public void Hide()
	{
		AppWindow.Hide();
		GenieApp.Shared.Log("Main window hidden");
	}

	/// <inheritdoc cref="Hide"/>
	public void Show()
	{
		GenieApp.Shared.Log("Main window shown");
		AppWindow.Show();
		Ensure_CandidatePanel_Sized_And_In_View();
	}

	// --- Hotkey rows ---------------------------------------------------------------
	// Each row: a section header, the action title with a live status line, the rebind
	// button showing the current key combo, and a Reset button.

	private DataTemplate CreateHotkeyRowTemplate() => new(BuildHotkeyRow);

	private UIElement BuildHotkeyRow()
	{
		var header = new TextBlock
		{
			Margin = new Thickness(0, 8, 0, 4),
			Style = (Style)Application.Current.Resources["SectionHeaderStyle"],
		};
		BindToRow(header, r =>
		{
			header.Text = r.Section;
			// Only the first row of a section shows the header, so the rows of a section share one
			// heading.
			header.Visibility = r.IsFirstInSection ? Visibility.Visible : Visibility.Collapsed;
		});

		var title = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			Foreground = (Brush)Application.Current.Resources["SkinText"],
		};
		BindToRow(title, r => title.Text = r.Title);

		var status = new TextBlock
		{
			Style = (Style)Application.Current.Resources["MutedCaptionStyle"],
		};
		// Polite makes screen readers announce status changes without interrupting current speech.
		AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
		BindToRow(status, r =>
		{
			status.Text = r.Status;
			// An empty or null status collapses, so rows without one take no extra line.
			status.Visibility = string.IsNullOrEmpty(r.Status) ? Visibility.Collapsed : Visibility.Visible;
		}, nameof(HotkeyRow.Status));

		var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		texts.Children.Add(title);
		texts.Children.Add(status);

		var rebind = new Button { MinWidth = 120 };
		Grid.SetColumn(rebind, 1);
		BindToRow(rebind, r =>
		{
			// Tag carries the row, so the shared rebind and reset handlers know which hotkey they
			// act on.
			rebind.Tag = r;
			rebind.IsEnabled = r.IsRebindable;
		});
		BindToRow(rebind, r => rebind.Content = r.ComboText, nameof(HotkeyRow.ComboText));
		// The automation name combines the title and the combo, so it follows a change to either.
		BindToRow(rebind, r => AutomationProperties.SetName(rebind, r.RebindAutomationName),
			nameof(HotkeyRow.Title), nameof(HotkeyRow.ComboText));
		rebind.Click += HotkeyRebind_Click;
		rebind.PreviewKeyDown += HotkeyRebind_PreviewKeyDown;
		rebind.PreviewKeyUp += HotkeyRebind_PreviewKeyUp;
		rebind.LostFocus += HotkeyRebind_LostFocus;
		ToolTipService.SetToolTip(rebind, "Click, then press the new keys");

		var reset = new Button { Content = "Reset" };
		Grid.SetColumn(reset, 2);
		BindToRow(reset, r =>
		{
			reset.Tag = r;
			reset.Visibility = r.CanReset ? Visibility.Visible : Visibility.Collapsed;
			AutomationProperties.SetName(reset, r.ResetAutomationName);
		}, nameof(HotkeyRow.CanReset), nameof(HotkeyRow.ComboText), nameof(HotkeyRow.ResetAutomationName));
		reset.Click += HotkeyReset_Click;

		var row = new Grid { ColumnSpacing = 8 };
		// Column 0 takes the remaining width; the rebind and reset buttons in columns 1 and 2 size
		// to their content.
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.Children.Add(texts);
		row.Children.Add(rebind);
		row.Children.Add(reset);

		var root = new StackPanel { Padding = new Thickness(0, 3, 0, 3) };
		root.Children.Add(header);
		root.Children.Add(row);
		return root;
	}

	// Applies a row value to an element when its data context arrives, and again whenever
	// one of the named row properties changes.
	private static void BindToRow(FrameworkElement element, Action<HotkeyRow> apply, params string[] dependsOn)
	{
		// Holds the row currently bound, so a new data context detaches the old row's handler
		// first. Without this, a recycled element would keep repainting from a row it no longer
		// shows.
		HotkeyRow? bound = null;

		void OnRowChanged(object? sender, PropertyChangedEventArgs e)
		{
			// Only the listed property names trigger a repaint, and apply gets the row that raised
			// the change.
			if (sender is HotkeyRow changed && dependsOn.Contains(e.PropertyName))
				apply(changed);
		}

		element.DataContextChanged += (_, args) =>
		{
			if (bound != null)
				bound.PropertyChanged -= OnRowChanged;
			bound = args.NewValue as HotkeyRow;
			if (bound == null)
				return;
			apply(bound);
			// With no dependsOn, the value is applied once per data context and the row is never
			// subscribed.
			if (dependsOn.Length > 0)
				bound.PropertyChanged += OnRowChanged;
		};
	}

	// --- Preview cell labels -------------------------------------------------------

	private void OnCandidateSessionChanged(object? sender, EventArgs e) => ApplyCellLabels();

	// Re-read the per-cell letters from the active subject's viewing states and assign
	// CellLetters so all four tiles repaint with their (possibly new) labels.
	private void ApplyCellLabels()
	{
		var states = GenieApp.Shared.CurrentViewingStates();
		// Tile i gets the state for the i-th letter. If the states hold only A and C, the labels
		// are [A's letter, null, C's letter, null].
		viewModel.CellLetters = new[] { "A", "B", "C", "D" }
		    .Select(l => states.TryGetValue(l, out var state) ? state.Letter : null)
		    .ToArray();
		viewModel.MaximizedCellIndex = LabelSelection.IndexOf(GenieApp.Shared.MaximizedItemId);
	}

	private void OnProgressChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Only a change of the maximized item relabels the tiles; other progress changes are
		// ignored here.
		if (e.PropertyName == nameof(ProgressState.MaximizedItemId))
			ApplyCellLabels();
	}

	private void OnSubjectChanged(object? sender, EventArgs e)
	{
		// The subject swaps, so refresh on the UI thread.
		if (!DispatcherQueue.HasThreadAccess)
		{
			DispatcherQueue.TryEnqueue(() => OnSubjectChanged(this, EventArgs.Empty));
			return;
		}
		RefreshFromApp();
	}

	/// <summary>
	/// Keep a preview click on the window: Focus(Programmatic) alone can leave the OS
	/// focus outside a (re)shown window, so also Activate() it.
	/// </summary>
	private void KeepPreviewFocus()
	{
		// Failures are logged and swallowed, so a focus problem never stops the click handling
		// that follows.
		try { Activate(); previewToggle.Focus(FocusState.Programmatic); }
		catch (Exception ex) { GenieApp.Shared.Log($"keep_preview_focus: FAIL {ex.GetType().Name} {ex.Message}"); }
	}

	// A per-cell click toggles maximize on only that cell.
	private void CellClicked(object sender, RoutedEventArgs e)
	{
		KeepPreviewFocus();
		// The Tag holds the cell index as text; a missing or non-numeric tag ignores the click.
		if (sender is not ToggleButton tb || tb.Tag is not string tag || !int.TryParse(tag, out var index))
			return;
		GenieApp.Shared.Log($"preview cell {index} toggled → IsChecked={tb.IsChecked == true}");
		// The ToggleButton has already flipped IsChecked when Click fires, so true means this
		// click maximized the cell. Unchecking clears the maximize entirely.
		var on = tb.IsChecked == true;
		viewModel.MaximizedCellIndex = on ? index : null;
		try
		{
			GenieApp.Shared.SetUiViewMode(on ? UiViewMode.MaximizedCell : UiViewMode.Browse);
			GenieApp.Shared.SetMaximizedItem(LabelSelection.ItemIdAt(index), on);
		} catch { /* QueueView not built yet: state is in the view model, applied on refresh. */ }
	}

	// A double-click maximizes that tile and promotes it to the kept pick.
	private void CellDoubleClicked(object sender, DoubleTappedRoutedEventArgs e)
	{
		KeepPreviewFocus();
		if (sender is not ToggleButton { Tag: string tag } || !int.TryParse(tag, out var index))
			return;
		GenieApp.Shared.Log($"preview cell {index} double-click → maximize+pick");
		viewModel.MaximizedCellIndex = index;
		try
		{
			GenieApp.Shared.SetUiViewMode(UiViewMode.MaximizedCell);
			GenieApp.Shared.SetMaximizedItem(LabelSelection.ItemIdAt(index), true);
		} catch { /* QueueView not built yet: state is in the view model, applied on refresh. */ }
		// The pick sits outside the try, so it runs even if the view-mode calls throw.
		GenieApp.Shared.PickCandidateByLetter(LabelSelection.LetterAt(index));
	}

	// A click on the cell already picked for the active subject peels back the kept pick
	// — see GenieApp.TryUnpick.
	private void PickCell_Click(object sender, RoutedEventArgs e)
	{
		KeepPreviewFocus();
		if (sender is not ToggleButton { Tag: string tag } || !int.TryParse(tag, out var index))
			return;
		GenieApp.Shared.Log($"pick control {index} click");
		// A successful unpick consumes the click; no new pick follows it.
		if (GenieApp.Shared.TryUnpick())
			return;

		// Bail if nothing's maximized to pick.
		if (GenieApp.Shared.MaximizedItemId is not { } id)
		{
			// Unchecks the toggle this click just checked, so it does not show as picked when
			// nothing was picked.
			if (sender is ToggleButton toggle) toggle.IsChecked = false;
			return;
		}

		// rerender the button and highlight
		viewModel.PickedCellIndex = index;
		GenieApp.Shared.PickMaximizedItem();
	}

	private void RefreshFromApp()
	{
		AdvancedCollectionView.RefreshFilter();

		// Browse mode or preview open
		{
			var mode = GenieApp.Shared.UiViewMode;
			// Checked state and caption both come from the mode, so they always agree.
			previewToggle.IsChecked = mode == UiViewMode.PreviewOpen;
			previewToggle.Content = mode == UiViewMode.PreviewOpen ? "Close window" : "Open window";
		}

		// Each button's text and Tag come from the same hotkey model the hotkey hints use.
		HotkeyBindingSetup(UiActionKind.HotkeySwap, UiActionKind.HotkeyUnpick, UiActionKind.HotkeyReShuffle, UiActionKind.HotkeyKeep);
		VariationButtonSetup();

		// Mirrored onto the file menu — same source of truth, same text and Tag.
		FileMenuBindingSetup();

		// Refresh the PickCell + blue highlight
		viewModel.PickedCellIndex = GenieApp.Shared.PickedCellIndex;
	}

	private void OnClosed(object sender, WindowEventArgs args)
	{
		// Detaches in the reverse of the constructor's subscriptions, before Shutdown.
		GenieApp.Shared.CandidateSessionChanged -= OnCandidateSessionChanged;
		GenieApp.Shared.SubjectChanged -= OnSubjectChanged;
		GenieApp.Shared.Progress.PropertyChanged -= OnProgressChanged;
		GenieApp.Shared.Shutdown();
	}

	// --- Queue nav + candidate list -------------------------------------------

	private void AdvanceQueue(int delta)
	{
		var advanced = GenieApp.Shared.StepQueueIndex(delta);
		// Any outcome other than ReachedEnd or RangeDrained refreshes the candidate list.
		if (!NavigationSkipped(advanced))
			RefreshCandidates();
	}

	private void AdvanceByLetter(string letter)
	{
		var advanced = GenieApp.Shared.AdvanceQueueByLetter(letter);
		if (!NavigationSkipped(advanced))
			RefreshCandidates();
	}

	// Arrow keys and queue buttons land here.
	private void StepQueueKeepingFocus(int delta)
	{
		AdvanceQueue(delta);
		// Focus is re-asserted after the queue step and its list refresh.
		KeepPreviewFocus();
	}

	// Reaching the queue end hides and restores the window; a drained range leaves it as is.
	private bool NavigationSkipped(NavAdvanceOutcome advanced)
	{
		if (advanced == NavAdvanceOutcome.ReachedEnd)
		{
			HideThenRestore();
			return true;
		}

		// RangeDrained skips the refresh but leaves the window shown; ReachedEnd also hides and
		// restores it.
		return advanced == NavAdvanceOutcome.RangeDrained;
	}

	// Restores the candidate list after a reload
	private void RefreshCandidatesAfterReload(int regenNumber)
	{
		RefreshCandidates();

		// The 0th slot of the queue is a real, selectable entry, so do not auto-select the
		// first item — it could be the source. Leave the retained pick instead.
		var items = GenieApp.Shared.FilteredCandidates();
		GenieApp.Shared.Log($"{regenNumber} after wiggle reload, {items.Count} candidates");
	}

	private void RefreshCandidates()
	{
		// Unsubscribe before the rebuild so it doesn't load or save a candidate.
		CandidateList.SelectionChanged -= OnCandidateSelectionChanged;
		GenieApp.Shared.SuppressCandidateSelectionPersistence = true;

		AdvancedCollectionView.RefreshFilter();

		// Removing the handler before adding it back means repeated calls never attach it twice.
		CandidateList.SelectionChanged += OnCandidateSelectionChanged;
	}

	// --- Candidate clicks ------------------------------------------------------

	private void OnCandidateSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		SimulatedParkedPanel.Children.Clear();

		var selectedId = GenieApp.Shared.CandidateIds.ElementAtOrDefault(GenieApp.Shared.SelectedHistoryIndex);
		// A null selected id disables saving for this selection.
		bool allowSave = selectedId != null;
		var selectedIndex = GenieApp.Shared.SelectedHistoryIndex;
		if (!allowSave)
		{
			GenieApp.Shared.Log("Saving skip since zeroth candidate");
		}

		var filteredItems = GenieApp.Shared.FilteredCandidates();

		GenieApp.Shared.SuppressCandidateSelectionPersistence = !allowSave;

		previewImage.Source = ThumbnailView.ToImageSource(null);
		viewModel.MaximizedCellIndex = null;

		// An empty filtered list or a null id leaves the preview cleared and stops here.
		if (filteredItems.Count == 0 || selectedId == null)
		{
			viewModel.HasPreview = false;
			GenieApp.Shared.Log("\n!STOP!\n");
			return;
		}

		// The source entry loads the source image into the preview and skips the save-and-replay
		// path.
		if (selectedId == "0:Source/None:0")
		{
			GenieApp.Shared.Log("Selected item index 0, aka the original upscaled source image --- ");
			GenieApp.Shared.LoadCleanOgSourceIntoPreview();
			GenieApp.Shared.Log("p=0101-3457 DONE skip OG selected item <-");
			return;
		}

		// Takes the text before the first colon. For "7:abc:2" the parent is "7".
		var parentId = selectedId.Split(':', 2).First();
		// True when the selection belongs to a different parent than the active variation.
		var keepIncomingPreview = parentId != GenieApp.Shared.ActiveVariationParentId;

		viewModel.HasPreview = true;

		ApplyCandidateSelection(selectedIndex, allowSave, keepIncomingPreview);

		GenieApp.Shared.ErisCandidateHopWrapFilter();
	}


	private void ApplyCandidateSelection(int selectedIndex, bool allowSave, bool keepIncomingPreview)
	{
		GenieApp.Shared.SaveCurrentSubjectLabelFromGui(); // writes 'viewings.csv'
		RefreshCandidatesAfterReload(42);

		GenieApp.Shared.Log(">>> Save current step 0'ed fox0talk legger~adjä ---- ");
		GenieApp.Shared.Log($">>> HasPreview = {viewModel.HasPreview} ---- ");

		GenieApp.Shared.SuppressCandidateSelectionPersistence = !allowSave;

		// A different parent restores the list index. The same parent replays the grid, but only
		// when no persisted label exists.
		if (keepIncomingPreview)
		{
			GenieApp.Shared.Log(keepIncomingPreview ? ">>> [boot_candidate_panel] keeping predecessor preview (cross-parent — never touch grid)." : ">>> restoring list selection to keep index h in sync under the filter");
			GenieApp.Shared.RestoreCandidateSelectionIndex(selectedIndex);
		}
		else
		{
			if (!GenieApp.Shared.PersistededLabelPresent)
			{
				// A null result leaves the current preview image in place but keeps HasPreview
				// true.
				if (GenieApp.Shared.SelectDisplayedCandidate(selectedIndex) is { } regeneratedPreview)
				{
					previewImage.Source = regeneratedPreview;
					viewModel.HasPreview = true;
					GenieApp.Shared.Log($"[boot_sequence] grid replayed to disk truth (C-saved): current → index {selectedIndex} same-parent replay (bug as shipped until 2750857c)");
				}
				else
				{
					// CSV read deferred (file momentarily locked) → the seed row stands; do not
					// fall through to index 0.
					GenieApp.Shared.Log(".........../ !!! CSV read deferred — replay holds '?' " +"\nuntil the retry/watcher delivers the persisted label !!!\n\\ ");
					viewModel.HasPreview = true;
				}
			}
			else
			{

				GenieApp.Shared.Log(".........../ !!! persisted label holds — HOLD SEED WAS CALLED. pass. skip select(idx), " + "emit thumbnail from persisted row ONLY.!!!\n\\ ");
				viewModel.HasPreview = true;
			}
		}
	}
}
