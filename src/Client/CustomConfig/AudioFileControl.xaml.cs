/*
 * Keeps a WPF list of WAV audio entries in step with a server snapshot and with the user's edits.
 * Update merges incoming data by GUID. Adding reads, truncates and parses a local WAV file;
 * deleting asks for confirmation first. Each local change raises AudioFilesChanged, then raises
 * UploadRequested or DeleteRequested with a serialized request for the host to send. Two
 * reentrancy flags keep the header checkbox, the row checkboxes and multi-selection consistent.
 * Entries referenced by an action from the SetActionProvider callback cannot be removed, and
 * StopPlaying runs before each new SoundPlayer is created.
 */
using Microsoft.Win32;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Audio;
using SmartSearch.Plugin.Common.Controls;
using SmartSearch.Plugin.Common.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SmartSearch.Plugin.Client.CustomConfig
{
	public partial class AudioFileControl : UserControl
	{
		/// <summary>
		/// Raised with a serialized UploadAudioFile that holds only the entry just added.
		/// </summary>
		public event Action<byte[]> UploadRequested;
		/// <summary>
		/// Raised with a serialized DelAudioFile whose ids field is the removed GUIDs joined by
		/// ';'.
		/// </summary>
		public event Action<byte[]> DeleteRequested;
		public event Action AudioFilesChanged;

		/// <summary>
		/// Bound to the list view; its order is the display order and the source of the 1-based No
		/// values.
		/// </summary>
		private ObservableCollection<AudioFile> m_listStatus = new ObservableCollection<AudioFile>();

		private const int MaxAudioFiles = 32;
		/// <summary>
		/// Limit applied when truncating added WAV data, and the fallback playback wait when an
		/// entry's Duration is not positive.
		/// </summary>
		private const int MaxDurationMs = 10000;

		/// <summary>
		/// While set, UpdateSelectLabel returns at once, so bulk checkbox writes do not recompute
		/// the header on every single change.
		/// </summary>
		private bool m_suppressHeaderUpdate;
		/// <summary>
		/// While set, row check events raised by propagation only refresh the label and do not
		/// propagate again.
		/// </summary>
		private bool m_syncingRowChecks;

		public IReadOnlyList<AudioFile> AudioFiles => m_listStatus;

		private AudioFile m_playingItem;
		private CancellationTokenSource m_playCts;
		private SoundPlayer m_player;

		/// <summary>
		/// When null, no entry counts as referenced, so every deletable entry can be removed.
		/// </summary>
		private Func<IReadOnlyList<ActionItem>> m_actionProvider;
		public void SetActionProvider(Func<IReadOnlyList<ActionItem>> provider)
		{
			this.m_actionProvider = provider;
		}

		/// <summary>
		/// Entries whose GUID is absent from data.list are removed, and matching ones are updated
		/// in place, so their IsChecked and IsPlaying state survives. New ones are appended, then
		/// the list is sorted and renumbered. A null data or list leaves everything unchanged.
		/// </summary>
		public void Update(GetAudioFile data)
		{
			if (data?.list == null)
				return;

			// ToDictionary throws if data.list holds the same guid twice.
			var incoming = data.list.ToDictionary(c => c.guid);
			var currentDict = m_listStatus.ToDictionary(c => c.Guid);

			foreach (var removed in m_listStatus.Where(x => !incoming.ContainsKey(x.Guid)).ToList())
				m_listStatus.Remove(removed);

			foreach (var info in data.list)
			{
				if (currentDict.TryGetValue(info.guid, out var item))
				{
					item.Name = info.name;
					item.Buildin = info.buildin;
					item.Data = info.data;
					item.Ts = info.ts;
					item.Rate = info.rate;
					item.Channels = info.channels;
					item.Bits = info.bits;
					item.Duration = info.duration;
				}
				else
				{
					m_listStatus.Add(new AudioFile
					{
						Guid = info.guid,
						Name = info.name,
						Buildin = info.buildin,
						Data = info.data,
						Ts = info.ts,
						Rate = info.rate,
						Channels = info.channels,
						Bits = info.bits,
						Duration = info.duration
					});
				}
			}
			ResortList();
			RenumberList();
			UpdateSelectLabel();
			AudioFilesChanged?.Invoke();
		}

		public AudioFileControl()
		{
			InitializeComponent();

			m_listView.DataContext = m_listStatus;

			m_noteLabel.Content = string.Format(UIStrings.AudioFile.Info.NoteFormat, MaxAudioFiles, 10);
		}

		/// <summary>
		/// Builtin entries come first, ordered by name ignoring case; the rest follow oldest Ts
		/// first. Example: builtin "b" and "A", plus user entries with Ts 5 and 3, give A, b, Ts 3,
		/// Ts 5.
		/// </summary>
		private void ResortList()
		{
			var newOrder = m_listStatus
				.OrderByDescending(x => x.Buildin == BuiltinKind.Builtin)
				.ThenBy(x => x.Buildin == BuiltinKind.Builtin ? (x.Name ?? string.Empty) : string.Empty, StringComparer.OrdinalIgnoreCase)
				.ThenBy(x => x.Buildin == BuiltinKind.Builtin ? long.MaxValue : x.Ts)
				.ToList();

			// Move reorders the existing objects in place, so the view gets move notifications
			// instead of a reset. Indices below i are already final, so current is never less than
			// i.
			for (int i = 0; i < newOrder.Count; i++)
			{
				int current = m_listStatus.IndexOf(newOrder[i]);
				if (current != i)
					m_listStatus.Move(current, i);
			}
		}

		private void RenumberList()
		{
			int no = 1;
			foreach (var item in m_listStatus)
				item.No = no++;
		}

		private void OnContentAreaSizeChanged(object sender, SizeChangedEventArgs e)
		{
			m_bottomControls.UpdateLayout();
			// UpdateLayout makes ActualHeight current first. Example: a height of 400 with 80 for
			// the bottom controls gives 400-80-12 = 308; the floor is 50.
			m_listView.MaxHeight = Math.Max(50, e.NewSize.Height - m_bottomControls.ActualHeight - 12);
		}

		#region Event Handlers

		/// <summary>
		/// Only rows with ShowDeleteButton take part. If all of them are checked they are all
		/// unchecked; otherwise, including when none are checked, all are checked.
		/// </summary>
		private void OnHeaderCheckClick(object sender, RoutedEventArgs e)
		{
			m_suppressHeaderUpdate = true;
			var selectableItems = CollectionViewSource.GetDefaultView(m_listView.ItemsSource).Cast<AudioFile>()
				.Where(x => x.ShowDeleteButton)
				.ToList();

			bool shouldCheck = !(selectableItems.Count > 0 && selectableItems.All(x => x.IsChecked));
			foreach (var item in selectableItems)
				item.IsChecked = shouldCheck;

			m_headerCheckBox.IsThreeState = false;
			m_headerCheckBox.IsChecked = shouldCheck;

			m_suppressHeaderUpdate = false;
			UpdateSelectLabel();
		}

		/// <summary>
		/// When the clicked checkbox belongs to a selected row, its new state is copied to the
		/// other selected rows that are deletable and unreferenced.
		/// </summary>
		private void OnRowCheckChanged(object sender, RoutedEventArgs e)
		{
			if (m_syncingRowChecks)
			{
				UpdateSelectLabel();
				return;
			}

			if (sender is CheckBox cb && cb.DataContext is AudioFile src && m_listView.SelectedItems.Contains(src))
			{
				var target = cb.IsChecked == true;
				m_syncingRowChecks = true;
				try
				{
					foreach (var selected in m_listView.SelectedItems)
					{
						if (selected is AudioFile row && !ReferenceEquals(row, src)
							&& row.ShowDeleteButton && row.IsChecked != target && CanRemoveItem(row))
							row.IsChecked = target;
					}
				}
				finally
				{
					m_syncingRowChecks = false;
				}
			}
			UpdateSelectLabel();
		}

		/// <summary>
		/// Counts the checked rows among the deletable ones. None checked gives an unchecked
		/// header; all checked gives a checked one; otherwise the header shows the three-state
		/// null. Example: 3 of 5 checked gives null, and 0 deletable rows disables the header.
		/// </summary>
		private void UpdateSelectLabel()
		{
			if (m_suppressHeaderUpdate)
				return;

			var view = CollectionViewSource.GetDefaultView(m_listView.ItemsSource).Cast<AudioFile>()
				.Where(x => x.ShowDeleteButton)
				.ToList();

			int total = view.Count;
			int checkedCount = view.Count(x => x.IsChecked);

			// Writing the header's IsChecked can raise its events; the flag stops them from
			// re-entering this method.
			m_suppressHeaderUpdate = true;

			if (total == 0)
			{
				m_headerCheckBox.IsThreeState = false;
				m_headerCheckBox.IsChecked = false;
				m_headerCheckBox.IsEnabled = false;
			}
			else
			{
				m_headerCheckBox.IsEnabled = true;
				if (checkedCount == 0)
				{
					m_headerCheckBox.IsThreeState = false;
					m_headerCheckBox.IsChecked = false;
				}
				else if (checkedCount == total)
				{
					m_headerCheckBox.IsThreeState = false;
					m_headerCheckBox.IsChecked = true;
				}
				else
				{
					m_headerCheckBox.IsThreeState = true;
					m_headerCheckBox.IsChecked = null;
				}
			}

			m_suppressHeaderUpdate = false;
			UpdateButtonEnabled();
		}

		private void UpdateButtonEnabled()
		{
			var view = CollectionViewSource.GetDefaultView(m_listView.ItemsSource).Cast<AudioFile>()
				.Where(x => x.IsChecked).ToList();

			// Remove is enabled when at least one checked row is unreferenced, and Add while there
			// are fewer than 32 entries.
			m_removeBtn.IsEnabled = view.Any(CanRemoveItem);
			m_addBtn.IsEnabled = m_listStatus.Count < MaxAudioFiles;
		}

		private void OnAddClick(object sender, RoutedEventArgs e)
		{
			if (m_listStatus.Count >= MaxAudioFiles)
				return;

			OpenFileDialog openFile = new OpenFileDialog
			{
				Filter = UIStrings.AudioFile.Dialog.FileFilter,
				Multiselect = false,
				CheckFileExists = true,
				Title = UIStrings.AudioFile.Dialog.SelectTitle
			};

			if (!openFile.ShowDialog().GetValueOrDefault())
				return;

			byte[] raw;
			try
			{
				raw = File.ReadAllBytes(openFile.FileName);
			}
			catch (Exception ex)
			{
				CustomMessageBox.Show(string.Format(UIStrings.AudioFile.Confirm.ReadFailedFormat, ex.Message)
					, UIStrings.AudioFile.Confirm.AddAudioFile, CustomMessageBoxButton.OK);
				return;
			}

			// The name is the file name without its extension. It is compared, ignoring case, with
			// every entry, builtin ones included.
			string fileName = Path.GetFileNameWithoutExtension(openFile.FileName);
			if (m_listStatus.Any(x => string.Equals(x.Name, fileName, StringComparison.OrdinalIgnoreCase)))
			{
				CustomMessageBox.Show(string.Format(UIStrings.AudioFile.Confirm.DuplicateFormat, fileName)
					, UIStrings.AudioFile.Confirm.AddAudioFile, CustomMessageBoxButton.OK);
				return;
			}

			// The data is truncated to the duration cap before parsing. A rate or channel count of
			// 0 means the header was not a readable PCM WAV.
			byte[] data = Pcm.TruncateWav(raw, MaxDurationMs);
			Pcm.ParseWavHeader(data, out var rate, out var channels, out var bits, out var duration);
			if (rate == 0 || channels == 0)
			{
				CustomMessageBox.Show(UIStrings.AudioFile.Confirm.NotWavPcm
					, UIStrings.AudioFile.Confirm.AddAudioFile, CustomMessageBoxButton.OK);
				return;
			}
			var item = new AudioFile
			{
				Guid = Guid.NewGuid(),
				Name = fileName,
				Buildin = BuiltinKind.UserDefine,
				Data = data,
				Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
				Rate = rate,
				Channels = channels,
				Bits = bits,
				Duration = duration
			};

			// The new entry goes at the end without ResortList; a later Update sorts it. Ts is
			// Unix time in milliseconds.
			m_listStatus.Add(item);
			RenumberList();
			UpdateSelectLabel();
			AudioFilesChanged?.Invoke();

			var request = new UploadAudioFile
			{
				list = new List<AudioFileInfo>
				{
					new AudioFileInfo
					{
						guid = item.Guid,
						name = item.Name,
						buildin = item.Buildin,
						ts = item.Ts,
						data = item.Data,
						rate = item.Rate,
						channels = item.Channels,
						bits = item.Bits,
						duration = item.Duration
					}
				}
			};
			// The local list has already changed at this point; nothing here undoes it if the
			// upload fails.
			UploadRequested?.Invoke(request.Serialize());
		}

		private void OnRemoveSelectClick(object sender, RoutedEventArgs e)
		{
			var checkedItems = m_listStatus.Where(x => x.IsChecked && x.ShowDeleteButton).ToList();
			if (checkedItems.Count == 0)
				return;

			// Only unreferenced entries are deleted. The partial-delete prompt tells the user when
			// some checked ones are kept.
			var removable = checkedItems.Where(CanRemoveItem).ToList();
			if (removable.Count == 0)
			{
				CustomMessageBox.Show(UIStrings.AudioFile.Confirm.InUseByAction
					, UIStrings.AudioFile.Confirm.DelAudioFile, CustomMessageBoxButton.OK);
				return;
			}

			string confirm = UIStrings.AudioFile.Confirm.DeleteConfirm;
			if (removable.Count < checkedItems.Count)
				confirm = UIStrings.AudioFile.Confirm.PartialDelete;

			if (CustomMessageBox.Show(confirm, UIStrings.AudioFile.Confirm.DelAudioFile
				, CustomMessageBoxButton.DelCancel) != MessageBoxResult.OK)
			{
				return;
			}

			foreach (var item in removable)
				m_listStatus.Remove(item);

			RenumberList();
			UpdateSelectLabel();
			AudioFilesChanged?.Invoke();

			DeleteRequested?.Invoke(new DelAudioFile { ids = string.Join(";", removable.Select(x => x.Guid)) }.Serialize());
		}

		private void OnDeleteClick(object sender, RoutedEventArgs e)
		{
			// The button's Tag carries the row's AudioFile.
			if ((sender as FrameworkElement)?.Tag is not AudioFile item)
				return;

			if (!item.ShowDeleteButton)
				return;

			if (!CanRemoveItem(item))
			{
				CustomMessageBox.Show(UIStrings.AudioFile.Confirm.InUseByAction
					, UIStrings.AudioFile.Confirm.DelAudioFile, CustomMessageBoxButton.OK);
				return;
			}

			if (CustomMessageBox.Show(UIStrings.AudioFile.Confirm.DeleteConfirm, UIStrings.AudioFile.Confirm.DelAudioFile
				, CustomMessageBoxButton.DelCancel) != MessageBoxResult.OK)
			{
				return;
			}

			m_listStatus.Remove(item);
			RenumberList();
			UpdateSelectLabel();
			AudioFilesChanged?.Invoke();

			DeleteRequested?.Invoke(new DelAudioFile { ids = item.Guid.ToString() }.Serialize());
		}
		#endregion

		/// <summary>
		/// Side effect: a referenced item is unchecked, so every caller that tests removability
		/// also clears checks on entries in use. The provider is invoked on each call.
		/// </summary>
		private bool CanRemoveItem(AudioFile item)
		{
			var references = m_actionProvider?.Invoke() ?? Array.Empty<ActionItem>();
			bool inUse = references.Any(x => x.AudioFileGuid == item.Guid);
			if (inUse)
			{
				item.IsChecked = false;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Clicking the button of the entry already playing stops it. Otherwise the current sound
		/// is stopped, Play starts asynchronously, and the method waits Duration + 500 ms, or 10000
		/// ms when Duration is not positive. StopPlaying cancels that wait, which surfaces as the
		/// caught OperationCanceledException.
		/// </summary>
		private async void OnListenClick(object sender, RoutedEventArgs e)
		{
			var btn = sender as FrameworkElement;
			var tag = btn?.Tag;
			if (tag is not AudioFile item)
				return;

			if (m_playingItem == item)
			{
				StopPlaying();
				return;
			}

			if (item.Data == null || item.Data.Length == 0)
			{
				CustomMessageBox.Show(string.Format(UIStrings.AudioFile.Confirm.NoDataFormat, item.Name)
					, UIStrings.AudioFile.Confirm.ListenAudioFile, CustomMessageBoxButton.OK);
				return;
			}

			StopPlaying();

			try
			{
				m_playingItem = item;
				item.IsPlaying = true;
				m_playCts = new CancellationTokenSource();
				var token = m_playCts.Token;

				m_player = new SoundPlayer(new MemoryStream(item.Data));
				m_player.Play();

				await Task.Delay(item.Duration > 0 ? item.Duration + 500 : MaxDurationMs, token);
				m_player?.Stop();

				// The playing state is cleared only if this item is still the one recorded as
				// playing.
				await Dispatcher.InvokeAsync(() =>
				{
					if (m_playingItem == item)
					{
						item.IsPlaying = false;
						m_playingItem = null;
					}
				});

				m_player?.Dispose();
				m_player = null;
			}
			catch (OperationCanceledException) { }
			catch (Exception ex)
			{
				StopPlaying();
				CustomMessageBox.Show(string.Format(UIStrings.AudioFile.Confirm.PlayFailedFormat, item.Name, ex.Message)
                    , UIStrings.AudioFile.Confirm.ListenAudioFile, CustomMessageBoxButton.OK);
			}
		}

		/// <summary>
		/// Every step checks for null, so with nothing playing this call only resets the fields.
		/// </summary>
		private void StopPlaying()
		{
			m_player?.Stop();
			m_player?.Dispose();
			m_player = null;

			m_playCts?.Cancel();
			m_playCts?.Dispose();
			m_playCts = null;

			if (m_playingItem != null)
			{
				m_playingItem.IsPlaying = false;
				m_playingItem = null;
			}
		}
	}
}
