/*
 * A DataGrid subclass that adds three behaviours: pasting tab-separated clipboard text into a
 * block of cells, editing several selected text cells at once, and a bindable collection of
 * selected cells kept in step with SelectedCells in both directions. During a paste, _editingMode
 * is Paste, so the edit hooks return at once while the columns take the pasted values. Multi-cell
 * editing depends on call order: OnBeginningEdit snapshots texts, OnKeyUp mirrors keystrokes and
 * OnCellEditEnding restores or commits and then drops the snapshot. _internalSelection stops a
 * selection pushed in from the bound collection from being written back into it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using BrinoZo;
using BrinoZo.UndoRedo;

namespace LanbeLix.Grid
{
	public class CustomDataGrid : DataGrid
	{
		/// <summary>
		/// True only while SelectClonedCellInfos applies the bound collection to the grid, so that
		/// OnSelectedCellsChanged does not add those same cells back to the collection.
		/// </summary>
		private bool _internalSelection;
		/// <summary>
		/// Starts as Block, the enum's first value, and is Paste only while OnExecutedPaste runs.
		/// </summary>
		private EditingMode _editingMode;
		/// <summary>
		/// Holds the TextBlock texts captured when a multi-cell edit begins. It is null when no
		/// such edit is active, and OnCellEditEnding relies on that to decide whether to act.
		/// </summary>
		private IDictionary<TextBlock, string> _backupForCancellingEdit;

		#region SelectedDataGridCellInfos

		/// <summary>
		/// Each entry is one selected cell plus the column display index it had when added, so it
		/// can be matched and reselected later.
		/// </summary>
		public RangeObservableCollection<NTDataGridCellInfo> SelectedDataGridCellInfos
		{
			get { return (RangeObservableCollection<NTDataGridCellInfo>)GetValue(SelectedDataGridCellInfosProperty); }
			set { SetValue(SelectedDataGridCellInfosProperty, value); }
		}

		public static readonly DependencyProperty SelectedDataGridCellInfosProperty =
			DependencyProperty.Register("SelectedDataGridCellInfos", typeof(RangeObservableCollection<NTDataGridCellInfo>), typeof(CustomDataGrid), new FrameworkPropertyMetadata(null, SelectedDataGridCellInfosChanged) );

		/// <summary>
		/// A non-empty new collection is applied to the grid's selection. An empty one is filled
		/// from the grid's current selection if any cells are selected. A null new value changes
		/// nothing.
		/// </summary>
		private static void SelectedDataGridCellInfosChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var odg = (CustomDataGrid) d;

			if (e.NewValue != null && ((RangeObservableCollection<NTDataGridCellInfo>) e.NewValue).Any())
			{
				odg._internalSelection = true;
				odg.SelectClonedCellInfos((RangeObservableCollection<NTDataGridCellInfo>) e.NewValue);
				odg._internalSelection = false;
			}
			else if (e.NewValue != null && !((RangeObservableCollection<NTDataGridCellInfo>)e.NewValue).Any() && odg.SelectedCells.Any())
			{
				odg.SynchronizeSelectedDataGridCellInfos();
			}
		}

		#endregion

		#region Constructor

		static CustomDataGrid()
		{
			// A class-level binding routes the Paste command to every CustomDataGrid through the
			// static handlers below.
			CommandManager.RegisterClassCommandBinding(typeof(CustomDataGrid), new CommandBinding(ApplicationCommands.Paste, OnExecutedPaste, OnCanExecutePaste));
		}

		#endregion

		#region Paste from Clipboard

		private static class ClipboardHelper
		{
			/// <summary>
			/// Returns null when there is no data object, no Unicode text, or only empty text.
			/// Otherwise it returns one field array per CRLF line; e.g. "a\tb\r\nc\r\n" gives
			/// [["a","b"],["c"]] once the trailing empty line is dropped.
			/// </summary>
			public static IList<string[]> ParseClipboardData()
			{
				List<string[]> userData = null;

				var data = System.Windows.Clipboard.GetDataObject();
				if (data == null)
					return null;

				var text = data.GetData(DataFormats.UnicodeText);
				if (text == null)
					return null;

				var strText = text as string;
				// Text that arrives as a MemoryStream instead of a string is read out as text.
				if (strText == null && text is MemoryStream)
					strText = new StreamReader(text as MemoryStream).ReadToEnd();

				var lines = strText.Split(new[] { "\r\n" }, StringSplitOptions.None);
				// Empty text splits to [""], and dropping that entry leaves no lines, so the
				// method returns null.
				if (!lines[lines.Length - 1].Any())
					lines = lines.Take(lines.Length - 1).ToArray(); // Remove last empty line

				if (lines.Length > 0)
					userData = lines.Select(ParseTextFormat).ToList();

				return userData;
			}

			/// <summary>
			/// Splits one line at tabs. "a\tb" gives ["a","b"], a line ending in a tab gives no
			/// empty final field, and an empty line gives an empty array; the paste pads missing
			/// fields with empty strings.
			/// </summary>
			private static string[] ParseTextFormat(string value)
			{
				var values = new List<string>();
				int start = 0;
				int end = 0;

				// end moves one step per non-tab character, so end - start is the field's length
				// when a tab is reached.
				for (int idx = 0; idx < value.Length; idx++)
				{
					if (value[idx] == '\t')
					{
						values.Add(value.Substring(start, end - start));
						var nIndex = end + 1;
						start = nIndex;
						end = nIndex;
					}
					else if (idx + 1 == value.Length)
					{
						values.Add(value.Substring(start));
						break;
					}
					else
						end++;
				}
				return values.ToArray();
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Raised by ExternSorted after the bound selection has been cleared.
		/// </summary>
		public event EventHandler ExternSortingChanged;

		protected virtual void OnExternSortingChanged()
		{
			var handler = ExternSortingChanged;
			if (handler != null) handler(this, EventArgs.Empty);
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// Paste is always enabled on this grid, and marking the event handled stops it routing
		/// further.
		/// </summary>
		protected virtual void OnCanExecutePaste(CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
			e.Handled = true;
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);

			// Writes an empty string straight to each visible TextBlock of a writable column and
			// pushes it to the source; cells whose content is not a TextBlock are left unchanged.
			if (e.Key == Key.Delete)
			{
				// GetCellContent can give null for rows that are not generated, and
				// OfType<TextBlock> drops those along with non-text content.
				var textBlocks = SelectedCells.Where(dataGridCellInfo => !dataGridCellInfo.Column.IsReadOnly).Select(dataGridCellInfo => dataGridCellInfo.Column.GetCellContent(dataGridCellInfo.Item)).OfType<TextBlock>();
				foreach (var textBlock in textBlocks)
				{
					textBlock.Text = "";
					var expr = textBlock.GetBindingExpression(TextBlock.TextProperty);
					if (expr != null) expr.UpdateSource();
				}
			}
		}

		/// <summary>
		/// The anchor is the lowest selected row index and lowest selected column display index.
		/// Clipboard lines fill consecutive rows and fields fill consecutive display columns,
		/// clipped at the last row and column; e.g. anchor (2,1) with 3×2 data on a 4-row, 3-column
		/// grid fills rows 2–3 and columns 1–2.
		/// </summary>
		protected virtual void OnExecutedPaste(ExecutedRoutedEventArgs e)
		{
			try
			{
				// This is set before any column write so the edit hooks skip paste-driven edits,
				// and finally resets it even on an early return or an exception.
				_editingMode = EditingMode.Paste;

				var clipboardData = ClipboardHelper.ParseClipboardData();
				if (clipboardData == null) return;

				// Get the current cell
				if (SelectedCells == null || !SelectedCells.Any()) return;
				
				// An item not found in Items (IndexOf −1) counts as row 0.
				var minRowIndex = SelectedCells.Select(cell => System.Math.Max(Items.IndexOf(cell.Item), 0)).Min();
				// With full-row selection, pasting always starts at the first displayed column.
				var minColumnDisplayIndex = SelectionUnit != DataGridSelectionUnit.FullRow ? SelectedCells.Select(cell => cell.Column.DisplayIndex).Min() : 0;

				// Determine the number of rows that we might modify
				int maxRowCount = Items.Count - 1;

				// Determine the number of columns that we might modify
				int maxColumnDisplayIndex = Columns.Count - 1;

				// Determine number of columns to be pasted (max)
				int maxPasteColumnCount = clipboardData.Any() ? clipboardData.Max(row => row.Length) : 0;

				var rowPasteIndex = 0;

				var columnReplacements = new Dictionary<DataGridColumn, List<Tuple<object, string>>>();
				// All column writes below run inside a single UndoManager group command that ends
				// when the block is disposed.
				using (UndoManager.Instance.StartGroupCommand())
				{
					for (var rowIndex = minRowIndex; rowIndex <= maxRowCount && rowPasteIndex < clipboardData.Count; rowIndex++, rowPasteIndex++)
					{
						for (int columnPasteIndex = 0, columnDisplayIndex = minColumnDisplayIndex; columnDisplayIndex <= maxColumnDisplayIndex && columnPasteIndex < maxPasteColumnCount; columnDisplayIndex++, columnPasteIndex++)
						{
							DataGridColumn currentColumn = ColumnFromDisplayIndex(columnDisplayIndex);

							var currentCellContent = string.Empty;

							// Every row writes as many columns as the widest clipboard line, using
							// an empty string where this line is shorter.
							if (columnPasteIndex < clipboardData[rowPasteIndex].Length)
								currentCellContent = clipboardData[rowPasteIndex][columnPasteIndex];

							List<Tuple<object, string>> replacement;

							if (!columnReplacements.TryGetValue(currentColumn, out replacement))
							{
								replacement = new List<Tuple<object, string>>();
								columnReplacements[currentColumn] = replacement;
							}

							replacement.Add(new Tuple<object, string>(Items[rowIndex], currentCellContent));
						}
					}

					// Targets are all collected first, then written column by column through each
					// column's own OnPastingCellClipboardContent.
					foreach (var column in columnReplacements)
						column.Value.ForEach(tupleStuff => column.Key.OnPastingCellClipboardContent(tupleStuff.Item1, tupleStuff.Item2));
				}
			}
			finally
			{
				_editingMode = EditingMode.Block;
			}
		}

		/// <summary>
		/// A snapshot is taken only for an uncancelled edit with more than one selected cell, and
		/// only for cells whose content is a TextBlock.
		/// </summary>
		protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
		{
			base.OnBeginningEdit(e);

			if (_editingMode == EditingMode.Paste) return; // Copy/Paste case
			if (e.Cancel) return; // No edit possible on grid cell
			if (SelectedCells == null || SelectedCells.Count <= 1) return; // No multiple cell editing possible/necessary

			// Remember the previous values
			_backupForCancellingEdit = SelectedCells.Select(cellInfo => GetFrameworkElementForGridCellInfo(cellInfo) as TextBlock)
				.Where(textBlock => textBlock != null)
				.ToDictionary(textBlock => textBlock, textBlock => textBlock.Text);
		}

		/// <summary>
		/// Provide multiple cell editing functionality
		/// </summary>
		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);

			if (_editingMode == EditingMode.Paste) return; // Copy/Paste case

			// After each key, the editing TextBox's text is copied into the displayed TextBlocks
			// of the other selected writable cells. Their bindings are not updated here, only at
			// commit, and cells without a generated container are skipped.
			var dataGridCellsOfSelectedCells = SelectedCells.Select(GetDataGridCellForGridCellInfo).Where(cell => cell != null).ToList();
			var cellBeingEdited = dataGridCellsOfSelectedCells.FirstOrDefault(cell => cell.IsEditing);
			if (cellBeingEdited == null) return; // No cell editing active

			if (!(cellBeingEdited.Content is TextBox)) return; // No TextBox on the cell, as no keypress is needed, no keyhandling necessary
			var textBlockCurrentlyEdited = (TextBox)cellBeingEdited.Content;

			// Set the text of the selected cells to the equal of the cell beeing edited.
			foreach (var textBlock in dataGridCellsOfSelectedCells.Where(cell => !cell.IsReadOnly).Select(dataGridCell => dataGridCell.Content as TextBlock).Where(textBlock => textBlock != null))
				textBlock.Text = textBlockCurrentlyEdited.Text;
		}

		/// <summary>
		/// Cancel puts back the saved texts. Commit writes the edited text to each saved TextBlock
		/// whose parent cell is not read-only and to the TextBox, pushing each through its binding
		/// under one undo group. The snapshot is dropped in both cases.
		/// </summary>
		protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
		{
			base.OnCellEditEnding(e);

			if (_editingMode == EditingMode.Paste) return; // Copy/Paste case

			if (_backupForCancellingEdit == null) return;

			if (e.EditAction == DataGridEditAction.Cancel)
			{
				foreach (var textBlockBackup in _backupForCancellingEdit)
				{
					var textBlock = textBlockBackup.Key;
					var text = textBlockBackup.Value;
					textBlock.Text = text;
				}
			}
			else if (e.EditAction == DataGridEditAction.Commit)
			{
				var textBox = e.EditingElement as TextBox;
				if (textBox != null)
				{
					using (UndoManager.Instance.StartGroupCommand())
					{
						// Update all bindings of all involved TextBlocks
						var text = textBox.Text;
						foreach (var textBlockBackup in _backupForCancellingEdit)
						{
							var textBlock = textBlockBackup.Key;
							var dataGridCell = textBlock.Parent as DataGridCell;
							// A TextBlock whose parent is not a DataGridCell is still written.
							if (dataGridCell != null && dataGridCell.IsReadOnly) continue;
							textBlock.Text = text;
							var expr = textBlock.GetBindingExpression(TextBlock.TextProperty);
							if (expr != null) expr.UpdateSource();
						}

						// Update binding of the TextBox being actual edited
						textBox.Text = text;
						var expr2 = textBox.GetBindingExpression(TextBox.TextProperty);
						if (expr2 != null) expr2.UpdateSource();
					}
				}
			}

			_backupForCancellingEdit = null;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// The static class handlers forward to the virtual instance overloads, so subclasses can
		/// change paste behaviour.
		/// </summary>
		private static void OnCanExecutePaste(object sender, CanExecuteRoutedEventArgs e)
		{
			var ownDataGrid = (CustomDataGrid)sender;
			ownDataGrid.OnCanExecutePaste(e);
		}

		private static void OnExecutedPaste(object sender, ExecutedRoutedEventArgs e)
		{
			var ownDataGrid = (CustomDataGrid)sender;
			ownDataGrid.OnExecutedPaste(e);
		}

		private FrameworkElement GetFrameworkElementForGridCellInfo(DataGridCellInfo cellInfo)
		{
			var content = cellInfo.Column.GetCellContent(cellInfo.Item);
			return content;
		}

		/// <summary>
		/// Returns null when the cell content is not generated or its parent is not a DataGridCell.
		/// </summary>
		private DataGridCell GetDataGridCellForGridCellInfo(DataGridCellInfo cellInfo)
		{
			var content = GetFrameworkElementForGridCellInfo(cellInfo);

			return content != null ? content.Parent as DataGridCell : null;
		}

		protected override void OnSelectedCellsChanged(SelectedCellsChangedEventArgs e)
		{
			base.OnSelectedCellsChanged(e);

			// With no DataContext the bound collection is set to null, so the next check skips
			// updating it.
			if (DataContext == null)
				CleanSelectedDataGridCellInfos();

			if (SelectedDataGridCellInfos != null)
				if (!_internalSelection) UpdateSelectedNTCellInfos(e);
		}

		/// <summary>
		/// Each sort request empties the bound selection.
		/// </summary>
		protected override void OnSorting(DataGridSortingEventArgs eventArgs)
		{
			base.OnSorting(eventArgs);
			if (SelectedDataGridCellInfos != null)
				SelectedDataGridCellInfos.Clear();
		}

		#region public Functions

		/// <summary>
		/// The sort descriptions are not used; the method clears the bound selection and raises
		/// ExternSortingChanged.
		/// </summary>
		public void ExternSorted(IEnumerable<SortDescription> newSortDescriptions, IEnumerable<SortDescription> oldSortDescriptions = null)
		{
			if (SelectedDataGridCellInfos != null)
				SelectedDataGridCellInfos.Clear();
			OnExternSortingChanged();
		}

		#endregion

		private void CleanSelectedDataGridCellInfos()
		{
			SelectedDataGridCellInfos = null;
		}

		/// <summary>
		/// Matches on stored display index and on the item compared by reference, and returns true
		/// when no entry matches.
		/// </summary>
		private bool CheckIfCellNotExists(DataGridCellInfo dataGridCellInfo)
		{
			return SelectedDataGridCellInfos.FirstOrDefault(ntDataGridCellInfo => ntDataGridCellInfo._columnIndex == dataGridCellInfo.Column.DisplayIndex
																			 && ntDataGridCellInfo._dataGridCellInfo.Item == dataGridCellInfo.Item ) == null;
		}

		private static NTDataGridCellInfo CreateNTDataGridCellInfo(DataGridCellInfo dataGridCellInfo)
		{
			return new NTDataGridCellInfo(dataGridCellInfo, dataGridCellInfo.Column.DisplayIndex);
		}

		/// <summary>
		/// Entries are matched by item and current display index, and removed cells with a null
		/// Column are skipped.
		/// </summary>
		private void RemoveCellsFromSelectedDataGridCellInfos(IEnumerable<DataGridCellInfo> cellInfosShouldBeRemoved)
		{
			var nTCellInfos = new List<NTDataGridCellInfo>();

			foreach (var dataGridCellInfo in cellInfosShouldBeRemoved)
			{
				if (dataGridCellInfo.Column != null)
				{
					nTCellInfos.AddRange(SelectedDataGridCellInfos
						.Where(ntCellInfo => ntCellInfo._dataGridCellInfo.Item == dataGridCellInfo.Item
						                     && ntCellInfo._columnIndex == dataGridCellInfo.Column.DisplayIndex));
				}
			}

			SelectedDataGridCellInfos.Remove(nTCellInfos);
		}

		/// <summary>
		/// Cells already present are skipped, so repeated additions do not create duplicates.
		/// </summary>
		private void AddCellsToSelectedDataGridCellInfos(IEnumerable<DataGridCellInfo> cellInfosShouldBeAdded)
		{
			var ntDataGridCellInfos = cellInfosShouldBeAdded.Where(dataGridCellInfo => CheckIfCellNotExists(dataGridCellInfo))
				.Select(dataGridCellInfo => CreateNTDataGridCellInfo(dataGridCellInfo));

			SelectedDataGridCellInfos.Add(ntDataGridCellInfos);
		}

		/// <summary>
		/// Additions are processed before removals.
		/// </summary>
		private void UpdateSelectedNTCellInfos(SelectedCellsChangedEventArgs e)
		{
			if (e.AddedCells.Count > 0)
				AddCellsToSelectedDataGridCellInfos(e.AddedCells);
			if (e.RemovedCells.Count > 0)
				RemoveCellsFromSelectedDataGridCellInfos(e.RemovedCells);
		}

		/// <summary>
		/// Each entry is rebuilt as a DataGridCellInfo from its item and stored display index.
		/// Entries whose index is past the current column count are removed from the bound
		/// collection instead, and cells already selected are not added again.
		/// </summary>
		private void SelectClonedCellInfos(IEnumerable<NTDataGridCellInfo> newNTDataGridCellInfos)
		{
			if (newNTDataGridCellInfos == null) return;

			var NTtoRemove = new Collection<NTDataGridCellInfo>();

			foreach (var ntDataGridInfo in newNTDataGridCellInfos)
			{
				if (ntDataGridInfo._columnIndex < Columns.Count)
				{
					var clonedCellInfo = new DataGridCellInfo(ntDataGridInfo._dataGridCellInfo.Item, ColumnFromDisplayIndex(ntDataGridInfo._columnIndex));

					if (!SelectedCells.Contains(clonedCellInfo))
						SelectedCells.Add(clonedCellInfo);
				}
				else
					NTtoRemove.Add(ntDataGridInfo);
			}

			SelectedDataGridCellInfos.Remove(NTtoRemove);
		}

		/// <summary>
		/// Adds one entry per selected cell with no duplicate check. It is only reached when the
		/// bound collection is empty.
		/// </summary>
		private void SynchronizeSelectedDataGridCellInfos()
		{
			SelectedDataGridCellInfos.Add(SelectedCells.Select(dataGridCellInfo => new NTDataGridCellInfo(dataGridCellInfo, dataGridCellInfo.Column.DisplayIndex)));
		}

		#endregion

		#region Nested Types

		private enum EditingMode
		{
			Block,
			Paste
		}

		#endregion
	}
}
