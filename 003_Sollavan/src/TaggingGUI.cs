/*
 * Tags an audio file the user picks with the details of one track. The fields are prefilled from
 * the track on Load, with the cover art fetched through ApplicationLogic. A cover can also be
 * downloaded from an edited address. On Tag, the file may first be converted from WAV to AIFF, its
 * path replacing the original. It is then tagged and optionally moved, and after success the track
 * is handed back to ApplicationLogic. _coverArtPath links the shown cover to the tags that are
 * written.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.Analytics;

namespace Sollavan
{
	/// <summary>
	/// Tags a bought audio file with a shortlisted track's details and cover art, optionally
	/// converting a WAV file to AIFF first and moving the tagged file into a folder.
	/// </summary>
	public class TaggingGUI : Form
	{
		private readonly DLL_Track _track;
		private readonly ApplicationLogic _applicationController;
		/// <summary>
		/// Path of the cover now shown. It is null when none was found or it failed to load, and is
		/// written as TrackTAGS.CoverArtPath.
		/// </summary>
		private string _coverArtPath;

		private Label FileLabel;
		private TextBox AudioFilePath;
		private Button BrowseFileButton;
		private Label TitleLabel;
		private TextBox TagTitle;
		private Label ArtistLabel;
		private TextBox TagArtist;
		private Label RemixerLabel;
		private TextBox TagRemixer;
		private Label AlbumLabel;
		private TextBox TagAlbum;
		private Label GenreLabel;
		private TextBox TagGenre;
		private Label RecordLabelLabel;
		private TextBox TagLabel;
		private Label KeyLabel;
		private TextBox TagKey;
		private Label YearLabel;
		private NumericUpDown TagYear;
		private Label BpmLabel;
		private NumericUpDown TagBpm;
		private Label CommentLabel;
		private TextBox TagComment;
		private PictureBox CoverArt;
		private TextBox CoverArtUrl;
		private Button DownloadCoverArtButton;
		private CheckBox ConvertWavToAiff;
		private Label MoveToLabel;
		private TextBox MoveToFolder;
		private Button BrowseFolderButton;
		private Button TagButton;
		private Button CancelTaggingButton;

		public TaggingGUI(DLL_Track track, ApplicationLogic applicationController)
		{
			_track = track;
			_applicationController = applicationController;
			InitializeComponent();
		}

		private void TaggingGUILoad(object sender, EventArgs e)
		{
			AppClient.ViewScreen(Core.Analytics.Screen.TagTrack);

			TagTitle.Text = _track.Title ?? "";
			TagArtist.Text = _track.Artist ?? "";
			TagRemixer.Text = _track.Remixer ?? "";
			TagAlbum.Text = _track.FromReleaseTitle ?? "";
			TagGenre.Text = _track.Genres != null ? string.Join(", ", _track.Genres) : "";
			TagLabel.Text = _track.PublishingLabel ?? "";
			// NumericUpDown throws outside its 0–2100 range, so an out-of-range year such as 2150
			// shows as 0.
			TagYear.Value = _track.ReleaseDate.Year >= TagYear.Minimum && _track.ReleaseDate.Year <= TagYear.Maximum ? _track.ReleaseDate.Year : 0;
			// Clamped to 0–999 for the same reason, so a BPM of 1200 shows as 999.
			TagBpm.Value = Math.Max(0, Math.Min((int)TagBpm.Maximum, _track.Bpm));
			CoverArtUrl.Text = _track.CoverURL ?? "";

			// ShowCoverArt copes with a null or missing path by leaving the picture empty.
			ShowCoverArt(_applicationController.DownloadCoverArt(_track));
		}

		private void ShowCoverArt(string path)
		{
			_coverArtPath = path;
			// The previous image is disposed before it is replaced, so each new cover does not
			// leave a bitmap behind.
			if (CoverArt.Image != null)
			{
				CoverArt.Image.Dispose();
				CoverArt.Image = null;
			}
			if (!string.IsNullOrEmpty(path) && File.Exists(path))
			{
				try
				{
					// Loaded from a copy in memory so the file is not held open while it is tagged.
					using (var stream = new MemoryStream(File.ReadAllBytes(path)))
					{
						// Image.FromStream needs its stream for the image's whole life. Copying
						// into a new Bitmap lets the stream be disposed at once.
						CoverArt.Image = new Bitmap(Image.FromStream(stream));
					}
				}
				catch (Exception)
				{
					// A cover that cannot be read is not passed on to the tagger.
					_coverArtPath = null;
				}
			}
		}

		private void BrowseFileButtonClick(object sender, EventArgs e)
		{
			using (var dialog = new OpenFileDialog())
			{
				dialog.Title = "Choose the downloaded file of " + _track.Artist + " - " + _track.Title;
				dialog.Filter = "Audio files|*.mp3;*.wav;*.aif;*.aiff;*.flac;*.m4a|All files|*.*";
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					AudioFilePath.Text = dialog.FileName;
				}
			}
		}

		private void AudioFilePathTextChanged(object sender, EventArgs e)
		{
			// Only a .wav path enables conversion. Unchecking for other paths stops an earlier
			// tick from converting a file that is not WAV.
			bool isWav = AudioFilePath.Text.EndsWith(".wav", StringComparison.OrdinalIgnoreCase);
			ConvertWavToAiff.Enabled = isWav;
			if (!isWav)
			{
				ConvertWavToAiff.Checked = false;
			}
		}

		private void DownloadCoverArtButtonClick(object sender, EventArgs e)
		{
			if (CoverArtUrl.Text.Trim().Length == 0)
			{
				return;
			}
			// An empty or null path means the download failed, and the cover shown so far stays.
			var path = _applicationController.DownloadCoverArtFromURL(_track, CoverArtUrl.Text.Trim());
			if (string.IsNullOrEmpty(path))
			{
				GUIHelper.ShowMessage("Cover art", "The cover art could not be downloaded from that address.", MessageType.Exclamation, MessageButtons.Ok);
				return;
			}
			ShowCoverArt(path);
		}

		private void BrowseFolderButtonClick(object sender, EventArgs e)
		{
			using (var dialog = new FolderBrowserDialog())
			{
				dialog.Description = "Move the tagged file to";
				if (dialog.ShowDialog(this) == DialogResult.OK)
				{
					MoveToFolder.Text = dialog.SelectedPath;
				}
			}
		}

		private void TagButtonClick(object sender, EventArgs e)
		{
			string filePath = AudioFilePath.Text.Trim();
			// File.Exists is false for an empty path too, so this also catches a blank field.
			if (!File.Exists(filePath))
			{
				GUIHelper.ShowMessage("Tagging", "Please choose the audio file to tag.", MessageType.Exclamation, MessageButtons.Ok);
				return;
			}

			// Every return after this point puts the default cursor back.
			Cursor = Cursors.WaitCursor;
			if (ConvertWavToAiff.Checked)
			{
				// The AIFF file's path replaces the original, so tagging and moving apply to the
				// converted file.
				filePath = _applicationController.ConvertWavToAiff(filePath);
				if (filePath == null)
				{
					Cursor = Cursors.Default;
					GUIHelper.ShowMessage("Tagging", "The WAV file could not be converted to AIFF.", MessageType.Error, MessageButtons.Ok);
					return;
				}
			}

			var tags = new TrackTAGS
			{
				Title = TagTitle.Text.Trim(),
				Artist = TagArtist.Text.Trim(),
				Remixer = TagRemixer.Text.Trim(),
				Album = TagAlbum.Text.Trim(),
				Genre = TagGenre.Text.Trim(),
				Label = TagLabel.Text.Trim(),
				Comment = TagComment.Text.Trim(),
				Key = TagKey.Text.Trim(),
				Year = (int)TagYear.Value,
				Bpm = (int)TagBpm.Value,
				CoverArtPath = _coverArtPath
			};

			// The trimmed move folder is passed as is, including when it is empty.
			bool tagged = ApplicationLogic.TagFile(filePath, tags, MoveToFolder.Text.Trim());
			Cursor = Cursors.Default;
			if (!tagged)
			{
				GUIHelper.ShowMessage("Tagging", "The file could not be tagged; it may be in use or in a format that can't be tagged.", MessageType.Error, MessageButtons.Ok);
				return;
			}

			// Runs only after a successful tag.
			_applicationController.ProcessTaggedTrack(_track);
			GUIHelper.ShowMessage("Tagging", "The file has been tagged.", MessageType.Information, MessageButtons.Ok);
			Close();
		}

		private void CancelTaggingButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Rows are 26 pixels apart, with labels 3 pixels below their boxes so the text lines up.
		/// For example, row 3 puts the label at y 123 and the box at y 120.
		/// </summary>
		private TextBox AddRow(string caption, int row, out Label label)
		{
			label = new Label { Text = caption, Location = new Point(12, 45 + row * 26), AutoSize = true };
			var box = new TextBox { Location = new Point(90, 42 + row * 26), Size = new Size(230, 20) };
			Controls.Add(label);
			Controls.Add(box);
			return box;
		}

		protected override void Dispose(bool disposing)
		{
			// The cover bitmap is this form's own copy from ShowCoverArt, so it is disposed with
			// the form.
			if (disposing && CoverArt.Image != null)
			{
				CoverArt.Image.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			FileLabel = new Label { Text = "File:", Location = new Point(12, 15), AutoSize = true };
			AudioFilePath = new TextBox { Location = new Point(90, 12), Size = new Size(400, 20) };
			AudioFilePath.TextChanged += AudioFilePathTextChanged;
			BrowseFileButton = new Button { Text = "Browse...", Location = new Point(496, 10), Size = new Size(75, 23) };
			BrowseFileButton.Click += BrowseFileButtonClick;
			Controls.AddRange(new Control[] { FileLabel, AudioFilePath, BrowseFileButton });

			TagTitle = AddRow("Title:", 0, out TitleLabel);
			TagArtist = AddRow("Artist:", 1, out ArtistLabel);
			TagRemixer = AddRow("Remixer:", 2, out RemixerLabel);
			TagAlbum = AddRow("Album:", 3, out AlbumLabel);
			TagGenre = AddRow("Genre:", 4, out GenreLabel);
			TagLabel = AddRow("Label:", 5, out RecordLabelLabel);
			TagKey = AddRow("Key:", 6, out KeyLabel);
			TagComment = AddRow("Comment:", 7, out CommentLabel);
			YearLabel = new Label { Text = "Year:", Location = new Point(12, 255), AutoSize = true };
			TagYear = new NumericUpDown { Minimum = 0, Maximum = 2100, Location = new Point(90, 252), Size = new Size(60, 20) };
			BpmLabel = new Label { Text = "BPM:", Location = new Point(170, 255), AutoSize = true };
			TagBpm = new NumericUpDown { Minimum = 0, Maximum = 999, Location = new Point(210, 252), Size = new Size(60, 20) };

			CoverArt = new PictureBox { Location = new Point(340, 42), Size = new Size(180, 180), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
			CoverArtUrl = new TextBox { Location = new Point(340, 228), Size = new Size(150, 20) };
			DownloadCoverArtButton = new Button { Text = "Get art", Location = new Point(496, 226), Size = new Size(75, 23) };
			DownloadCoverArtButton.Click += DownloadCoverArtButtonClick;

			ConvertWavToAiff = new CheckBox { Text = "Convert the WAV file to AIFF before tagging", Location = new Point(12, 285), AutoSize = true, Enabled = false };
			MoveToLabel = new Label { Text = "Move to:", Location = new Point(12, 315), AutoSize = true };
			MoveToFolder = new TextBox { Location = new Point(90, 312), Size = new Size(400, 20) };
			BrowseFolderButton = new Button { Text = "Browse...", Location = new Point(496, 310), Size = new Size(75, 23) };
			BrowseFolderButton.Click += BrowseFolderButtonClick;

			TagButton = new Button { Text = "Tag", Location = new Point(415, 345), Size = new Size(75, 23) };
			TagButton.Click += TagButtonClick;
			CancelTaggingButton = new Button { Text = "Cancel", Location = new Point(496, 345), Size = new Size(75, 23) };
			CancelTaggingButton.Click += CancelTaggingButtonClick;
			Controls.AddRange(new Control[] { YearLabel, TagYear, BpmLabel, TagBpm, CoverArt, CoverArtUrl, DownloadCoverArtButton, ConvertWavToAiff, MoveToLabel, MoveToFolder, BrowseFolderButton, TagButton, CancelTaggingButton });

			AcceptButton = TagButton;
			CancelButton = CancelTaggingButton;
			ClientSize = new Size(583, 380);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "TaggingGUI";
			StartPosition = FormStartPosition.CenterParent;
			Text = "Tag track";
			Load += new EventHandler(TaggingGUILoad);
		}
	}
}
