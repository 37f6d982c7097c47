/*
 * Fills the controls from the settings returned by GetApplicationSettings, clamping numbers into
 * each box's range. Save compares the on-screen values with those loaded settings to set the
 * Changed flags. It then writes the player and fast-listen values through separate setters and the
 * format through SetPreferredMusicFormat. The remaining values are written onto the settings
 * object, which goes back through SetAndSaveApplicationSettings. Changes to the fast-listen
 * controls refresh a live estimate computed on its own settings object. Cancel closes without
 * writing anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Core;
using Core.Analytics;

namespace Sollavan
{
	/// <summary>
	/// General settings: player skip, fast listen, music format, currency and country, playback
	/// and offline previews, tagging. Nothing is applied until Save; the Changed flags tell
	/// MainGUI afterwards which parts it has to refresh.
	/// </summary>
	public class SettingsGUI : Form
	{
		private readonly ApplicationLogic _applicationController;

		private GroupBox PlayerGroup;
		private Label PlayerSkipLabel;
		private NumericUpDown PlayerSkipAmount;
		private GroupBox FastListenGroup;
		private Label FastListenSkipLabel;
		private NumericUpDown FastListenSkipAmount;
		private Label FastListenDelayLabel;
		private NumericUpDown FastListenSkipDelay;
		private CheckBox SkipTracksBySameArtist;
		private CheckBox SkipMixesOfSameTrack;
		private Label RemainingTimePreview;
		private GroupBox FormatGroup;
		private ComboBox MusicFormat;
		private GroupBox InternationalGroup;
		private Label CountryLabel;
		private TextBox CountryCode;
		private Button DetectCountryButton;
		private Label CurrencyLabel;
		private ComboBox Currency;
		private GroupBox PlaybackGroup;
		private CheckBox DontStreamPlayback;
		private CheckBox WarnOnStreamingPlayback;
		private CheckBox ShowMessageOnPlaybackErrors;
		private CheckBox AutoPreloadAfterGetLatest;
		private Label BatchPreloadLabel;
		private ComboBox BatchPreloadAmount;
		private GroupBox TaggingGroup;
		private CheckBox RemoveFileFromShortlistAfterTagging;
		private CheckBox DeleteOriginalFileAfterConversion;
		private Button SaveButton;
		private Button CancelSettingsButton;

		/// <summary>
		/// These four are set only in SaveButtonClick, so all stay false after Cancel. The format
		/// and international flags are only ever set to true.
		/// </summary>
		public bool FastPreviewSettingsChanged { get; private set; }
		public bool PlayerSettingsChanged { get; private set; }
		public bool InternationalSettingsChanged { get; private set; }
		public bool MusicFormatSettingsChanged { get; private set; }

		public SettingsGUI(ApplicationLogic applicationController)
		{
			_applicationController = applicationController;
			InitializeComponent();
		}

		private void SettingsGUILoad(object sender, EventArgs e)
		{
			AppClient.ViewScreen(Core.Analytics.Screen.GeneralSettings);

			var settings = _applicationController.GetApplicationSettings();

			// Setting a NumericUpDown Value outside its Minimum..Maximum throws. Stored values are
			// therefore clamped first: a stored skip of 95 shows as 90, and Save then writes 90.
			PlayerSkipAmount.Value = Clamp(settings.iPlayerSkipPercent, PlayerSkipAmount);
			FastListenSkipAmount.Value = Clamp(settings.iFastPreviewSkipPercent, FastListenSkipAmount);
			FastListenSkipDelay.Value = Clamp(settings.iFastPreviewSeconds, FastListenSkipDelay);
			SkipTracksBySameArtist.Checked = settings.bMediaPlayerSkipTracksBySameArtist;
			SkipMixesOfSameTrack.Checked = settings.bMediaPlayerSkipMixesOfSameTrack;

			foreach (var option in _applicationController.GetRecordingQualityOptions())
			{
				MusicFormat.Items.Add(new DropDownOption { Name = option.Key, Value = option.Value });
			}
			// Picks the option by the stored flag, matching "lossless" or "lossy".
			GUIHelper.SelectAppropriateComboBoxOption(MusicFormat, settings.bPreferredFormatIsLossless ? "lossless" : "lossy");

			CountryCode.Text = settings.GeoLocationCountryCode ?? "";
			foreach (var code in Core.CurrencyManager.GetCurrencyCodes())
			{
				Currency.Items.Add(code);
			}
			// Currency is an editable drop-down, so a stored code missing from the list still
			// shows as typed text.
			Currency.Text = settings.CurrencyCode ?? "";

			DontStreamPlayback.Checked = settings.DontStreamPlayback;
			WarnOnStreamingPlayback.Checked = settings.bWarnOnStreamingPlayback;
			ShowMessageOnPlaybackErrors.Checked = settings.bShowMessageOnPlaybackErrors;
			AutoPreloadAfterGetLatest.Checked = settings.bAutoPreloadAfterGetLatest;
			foreach (var option in ConfigurationHelper.GetBatchPreloadChooserOptions())
			{
				BatchPreloadAmount.Items.Add(option);
			}
			GUIHelper.SelectAppropriateComboBoxOption(BatchPreloadAmount, settings.batchPreloadAmount.ToString());

			RemoveFileFromShortlistAfterTagging.Checked = settings.RemoveFileFromShortlistAfterTagging;
			DeleteOriginalFileAfterConversion.Checked = settings.DeleteOriginalFileAfterConversion;

			// Loading values equal to the controls' current ones raises no change event, so the
			// estimate is filled here explicitly.
			UpdateRemainingTimePreview();
		}

		/// <summary>
		/// Bounds the int between the box's decimal limits. For example, 0 in a 1..90 box gives
		/// Max(1, Min(90, 0)) = 1.
		/// </summary>
		private static decimal Clamp(int value, NumericUpDown box)
		{
			return Math.Max(box.Minimum, Math.Min(box.Maximum, value));
		}

		/// <summary>
		/// Shows what the fast-listen values on screen would give for the current playlist,
		/// computed on a separate settings object so nothing is applied before Save.
		/// </summary>
		private void UpdateRemainingTimePreview()
		{
			// Only the four fast-listen fields are set here; every other field keeps what the
			// DLL_Settings constructor gives.
			var preview = new DLL_Settings
			{
				iFastPreviewSeconds = (int)FastListenSkipDelay.Value,
				iFastPreviewSkipPercent = (int)FastListenSkipAmount.Value,
				bMediaPlayerSkipTracksBySameArtist = SkipTracksBySameArtist.Checked,
				bMediaPlayerSkipMixesOfSameTrack = SkipMixesOfSameTrack.Checked
			};

			RemainingTimePreview.Text = "About " + _applicationController.GetAverageFastListenTrackLength(preview)
				+ " secs per track; playlist remaining with fast listen: "
				+ _applicationController.GetRemainingTimeString(true, preview, false);
		}

		private void FastListenValueChanged(object sender, EventArgs e)
		{
			UpdateRemainingTimePreview();
		}

		private void DetectCountryButtonClick(object sender, EventArgs e)
		{
			// The lookup is called synchronously on the UI thread, and the wait cursor covers it.
			Cursor = Cursors.WaitCursor;
			var country = Core.CurrencyManager.ResolveGeoLocation();
			Cursor = Cursors.Default;

			// A null or empty result leaves both boxes as they were.
			if (string.IsNullOrEmpty(country))
			{
				GUIHelper.ShowMessage("Country", "Your country could not be found, please enter its two letter code.", MessageType.Exclamation, MessageButtons.Ok);
				return;
			}
			CountryCode.Text = country;
			// Currency is derived from the detected country. Both boxes stay editable and are only
			// stored on Save.
			Currency.Text = Core.CurrencyManager.ResolveGeoLocationToCurrency(country);
		}

		private void SaveButtonClick(object sender, EventArgs e)
		{
			var settings = _applicationController.GetApplicationSettings();

			// Each flag compares the loaded value with the value on screen, and is computed before
			// the setter calls below pass the new values on.
			PlayerSettingsChanged = settings.iPlayerSkipPercent != (int)PlayerSkipAmount.Value;
			FastPreviewSettingsChanged = settings.iFastPreviewSkipPercent != (int)FastListenSkipAmount.Value
				|| settings.iFastPreviewSeconds != (int)FastListenSkipDelay.Value
				|| settings.bMediaPlayerSkipTracksBySameArtist != SkipTracksBySameArtist.Checked
				|| settings.bMediaPlayerSkipMixesOfSameTrack != SkipMixesOfSameTrack.Checked;

			_applicationController.SetPlayerButtonSkipAmount((int)PlayerSkipAmount.Value);
			_applicationController.SetFastListenSkipAmount((int)FastListenSkipAmount.Value);
			_applicationController.SetFastListenSkipDelay((int)FastListenSkipDelay.Value);
			_applicationController.SetFastListenSkipTracksBySameArtist(SkipTracksBySameArtist.Checked);
			_applicationController.SetFastListenSkipMixesOfSameTrack(SkipMixesOfSameTrack.Checked);

			var format = MusicFormat.SelectedItem as DropDownOption;
			// Only "lossy" counts as lossy, and the format is written only when the flag would
			// change. Example: stored lossless with "lossy" chosen gives true != !false, which is
			// true, so it is set.
			if (format != null && settings.bPreferredFormatIsLossless != !format.Value.Equals("lossy"))
			{
				MusicFormatSettingsChanged = true;
				_applicationController.SetPreferredMusicFormat(format.Value);
			}

			// Both values are trimmed and uppercased before comparing. A stored null compares as
			// "", so an empty box against null is no change. A box emptied after holding a value
			// saves null.
			string country = CountryCode.Text.Trim().ToUpper();
			string currency = Currency.Text.Trim().ToUpper();
			if (!string.Equals(country, settings.GeoLocationCountryCode ?? "") || !string.Equals(currency, settings.CurrencyCode ?? ""))
			{
				InternationalSettingsChanged = true;
				settings.GeoLocationCountryCode = country.Length > 0 ? country : null;
				settings.CurrencyCode = currency.Length > 0 ? currency : null;
			}

			settings.DontStreamPlayback = DontStreamPlayback.Checked;
			settings.bWarnOnStreamingPlayback = WarnOnStreamingPlayback.Checked;
			settings.bShowMessageOnPlaybackErrors = ShowMessageOnPlaybackErrors.Checked;
			settings.bAutoPreloadAfterGetLatest = AutoPreloadAfterGetLatest.Checked;
			// When nothing is selected, or the item is not a DropDownOption, the stored amount
			// stays unchanged. int.Parse throws if Value is not a whole number.
			var preloadAmount = BatchPreloadAmount.SelectedItem as DropDownOption;
			if (preloadAmount != null)
			{
				settings.batchPreloadAmount = int.Parse(preloadAmount.Value);
			}

			settings.RemoveFileFromShortlistAfterTagging = RemoveFileFromShortlistAfterTagging.Checked;
			settings.DeleteOriginalFileAfterConversion = DeleteOriginalFileAfterConversion.Checked;

			// The settings object edited above is written in one call, after the separate setters
			// have run.
			_applicationController.SetAndSaveApplicationSettings(settings);
			Close();
		}

		private void CancelSettingsButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Sizes every number box the same; the int bounds convert to decimal.
		/// </summary>
		private static NumericUpDown NewNumber(int min, int max, Point location)
		{
			return new NumericUpDown { Minimum = min, Maximum = max, Location = location, Size = new Size(60, 20) };
		}

		private static Label NewLabel(string text, Point location)
		{
			return new Label { Text = text, Location = location, AutoSize = true };
		}

		private static CheckBox NewCheckBox(string text, Point location)
		{
			return new CheckBox { Text = text, Location = location, AutoSize = true };
		}

		private void InitializeComponent()
		{
			PlayerGroup = new GroupBox { Text = "Player", Location = new Point(10, 10), Size = new Size(440, 50) };
			PlayerSkipLabel = NewLabel("Skip button jumps (% of track):", new Point(10, 22));
			PlayerSkipAmount = NewNumber(1, 90, new Point(250, 19));
			PlayerGroup.Controls.AddRange(new Control[] { PlayerSkipLabel, PlayerSkipAmount });

			FastListenGroup = new GroupBox { Text = "Fast listen", Location = new Point(10, 65), Size = new Size(440, 150) };
			FastListenSkipLabel = NewLabel("Jump (% of track):", new Point(10, 22));
			FastListenSkipAmount = NewNumber(1, 90, new Point(250, 19));
			FastListenDelayLabel = NewLabel("Play before jumping (seconds):", new Point(10, 47));
			FastListenSkipDelay = NewNumber(1, 120, new Point(250, 44));
			SkipTracksBySameArtist = NewCheckBox("Skip further tracks by the same artist", new Point(10, 70));
			SkipMixesOfSameTrack = NewCheckBox("Skip other mixes of the same track", new Point(10, 92));
			RemainingTimePreview = new Label { Location = new Point(10, 115), Size = new Size(420, 30) };
			FastListenSkipAmount.ValueChanged += FastListenValueChanged;
			FastListenSkipDelay.ValueChanged += FastListenValueChanged;
			SkipTracksBySameArtist.CheckedChanged += FastListenValueChanged;
			SkipMixesOfSameTrack.CheckedChanged += FastListenValueChanged;
			FastListenGroup.Controls.AddRange(new Control[] { FastListenSkipLabel, FastListenSkipAmount, FastListenDelayLabel, FastListenSkipDelay, SkipTracksBySameArtist, SkipMixesOfSameTrack, RemainingTimePreview });

			FormatGroup = new GroupBox { Text = "Preferred music format", Location = new Point(10, 220), Size = new Size(440, 50) };
			MusicFormat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(10, 19), Size = new Size(200, 21) };
			FormatGroup.Controls.Add(MusicFormat);

			InternationalGroup = new GroupBox { Text = "Country and currency", Location = new Point(10, 275), Size = new Size(440, 75) };
			CountryLabel = NewLabel("Country code:", new Point(10, 22));
			CountryCode = new TextBox { Location = new Point(120, 19), Size = new Size(50, 20), MaxLength = 2 };
			DetectCountryButton = new Button { Text = "Detect", Location = new Point(180, 18), Size = new Size(70, 23) };
			DetectCountryButton.Click += DetectCountryButtonClick;
			CurrencyLabel = NewLabel("Currency:", new Point(10, 47));
			Currency = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Location = new Point(120, 44), Size = new Size(80, 21) };
			InternationalGroup.Controls.AddRange(new Control[] { CountryLabel, CountryCode, DetectCountryButton, CurrencyLabel, Currency });

			PlaybackGroup = new GroupBox { Text = "Playback and offline previews", Location = new Point(10, 355), Size = new Size(440, 140) };
			DontStreamPlayback = NewCheckBox("Play only offline (preloaded) previews", new Point(10, 19));
			WarnOnStreamingPlayback = NewCheckBox("Warn when a preview is streamed", new Point(10, 41));
			ShowMessageOnPlaybackErrors = NewCheckBox("Show a message on playback errors", new Point(10, 63));
			AutoPreloadAfterGetLatest = NewCheckBox("Preload previews after getting the latest tracks", new Point(10, 85));
			BatchPreloadLabel = NewLabel("Most previews preloaded at once (0 = no limit):", new Point(10, 112));
			BatchPreloadAmount = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(300, 109), Size = new Size(80, 21) };
			PlaybackGroup.Controls.AddRange(new Control[] { DontStreamPlayback, WarnOnStreamingPlayback, ShowMessageOnPlaybackErrors, AutoPreloadAfterGetLatest, BatchPreloadLabel, BatchPreloadAmount });

			TaggingGroup = new GroupBox { Text = "Tagging", Location = new Point(10, 500), Size = new Size(440, 65) };
			RemoveFileFromShortlistAfterTagging = NewCheckBox("Remove the track from the shortlist once tagged", new Point(10, 19));
			DeleteOriginalFileAfterConversion = NewCheckBox("Delete the WAV file after converting it to AIFF", new Point(10, 41));
			TaggingGroup.Controls.AddRange(new Control[] { RemoveFileFromShortlistAfterTagging, DeleteOriginalFileAfterConversion });

			SaveButton = new Button { Text = "Save", Location = new Point(294, 575), Size = new Size(75, 23) };
			SaveButton.Click += SaveButtonClick;
			CancelSettingsButton = new Button { Text = "Cancel", Location = new Point(375, 575), Size = new Size(75, 23) };
			CancelSettingsButton.Click += CancelSettingsButtonClick;

			AcceptButton = SaveButton;
			CancelButton = CancelSettingsButton;
			ClientSize = new Size(460, 608);
			Controls.AddRange(new Control[] { PlayerGroup, FastListenGroup, FormatGroup, InternationalGroup, PlaybackGroup, TaggingGroup, SaveButton, CancelSettingsButton });
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "SettingsGUI";
			StartPosition = FormStartPosition.CenterParent;
			Text = "Settings";
			Load += new EventHandler(SettingsGUILoad);
		}
	}
}
