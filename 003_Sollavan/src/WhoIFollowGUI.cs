/*
 * Lists the artists and labels the user follows in two matching columns, which BuildColumn
 * creates. Each Follow or Unfollow goes straight to ApplicationLogic, and then RefreshLists
 * rebuilds both lists from what ApplicationLogic returns. The lists therefore always show its
 * state rather than edits kept in the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Core;
using Core.Analytics;

namespace Sollavan
{
	/// <summary>
	/// The artists and labels the user follows, with add and remove. Every change is saved at
	/// once through ApplicationLogic (following is kept as include filters).
	/// </summary>
	public class WhoIFollowGUI : Form
	{
		private readonly ApplicationLogic _applicationController;

		private ListBox ArtistsList;
		private TextBox ArtistTextbox;
		private ListBox LabelsList;
		private TextBox LabelTextbox;
		private Button CloseButton;

		public WhoIFollowGUI(ApplicationLogic applicationController)
		{
			_applicationController = applicationController;
			InitializeComponent();
		}

		private void WhoIFollowGUILoad(object sender, EventArgs e)
		{
			AppClient.ViewScreen(Core.Analytics.Screen.WhoIFollow);
			RefreshLists();
		}

		private void RefreshLists()
		{
			ArtistsList.Items.Clear();
			// AddRange takes an object array, hence the conversion of the returned names.
			ArtistsList.Items.AddRange(_applicationController.GetFollowedArtists().ToArray<object>());
			LabelsList.Items.Clear();
			LabelsList.Items.AddRange(_applicationController.GetFollowedPublishingLabels().ToArray<object>());
		}

		/// <summary>
		/// Shows the prompt itself, so the add handlers only need to test the result.
		/// </summary>
		private static bool NameIsValid(string name)
		{
			if (ApplicationLogic.FollowNameIsValid(name))
			{
				return true;
			}
			GUIHelper.ShowMessage("Follow", "Enter a name to follow.", MessageType.Information, MessageButtons.Ok);
			return false;
		}

		private void AddArtistButtonClick(object sender, EventArgs e)
		{
			// Follow is called only for a valid name. The box is cleared only when FollowArtist
			// reports success, so a refused name stays for editing.
			if (NameIsValid(ArtistTextbox.Text) && _applicationController.FollowArtist(ArtistTextbox.Text))
			{
				ArtistTextbox.Clear();
				RefreshLists();
			}
		}

		private void RemoveArtistButtonClick(object sender, EventArgs e)
		{
			// The selection is copied first, because the unfollow calls and the refresh change the
			// list. The lists are rebuilt once, after all the unfollows.
			foreach (var artist in ArtistsList.SelectedItems.Cast<string>().ToList())
			{
				_applicationController.UnFollowArtist(artist);
			}
			RefreshLists();
		}

		private void AddLabelButtonClick(object sender, EventArgs e)
		{
			if (NameIsValid(LabelTextbox.Text) && _applicationController.FollowPublishingLabel(LabelTextbox.Text))
			{
				LabelTextbox.Clear();
				RefreshLists();
			}
		}

		private void RemoveLabelButtonClick(object sender, EventArgs e)
		{
			// As with artists, the selection is copied before the labels are unfollowed one by
			// one.
			foreach (var label in LabelsList.SelectedItems.Cast<string>().ToList())
			{
				_applicationController.UnFollowPublishingLabel(label);
			}
			RefreshLists();
		}

		private void CloseButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// One column: heading, list, name box with Add, and Remove for the selected names.
		/// </summary>
		private GroupBox BuildColumn(string heading, int left, out ListBox list, out TextBox textbox, EventHandler add, EventHandler remove)
		{
			var group = new GroupBox { Text = heading, Location = new Point(left, 8), Size = new Size(230, 330) };
			// MultiExtended allows several names to be selected for one Unfollow.
			list = new ListBox { Location = new Point(8, 20), Size = new Size(214, 230), SelectionMode = SelectionMode.MultiExtended };
			textbox = new TextBox { Location = new Point(8, 262), Width = 140 };
			var addButton = new Button { Text = "Follow", Location = new Point(154, 260), Size = new Size(68, 23), UseVisualStyleBackColor = true };
			addButton.Click += add;
			var removeButton = new Button { Text = "Unfollow selected", Location = new Point(8, 294), Size = new Size(214, 23), UseVisualStyleBackColor = true };
			removeButton.Click += remove;
			group.Controls.AddRange(new Control[] { list, textbox, addButton, removeButton });
			return group;
		}

		private void InitializeComponent()
		{
			var artistsGroup = BuildColumn("Artists", 8, out ArtistsList, out ArtistTextbox, AddArtistButtonClick, RemoveArtistButtonClick);
			var labelsGroup = BuildColumn("Labels", 246, out LabelsList, out LabelTextbox, AddLabelButtonClick, RemoveLabelButtonClick);
			CloseButton = new Button { Text = "Close", Location = new Point(400, 346), Size = new Size(75, 23), UseVisualStyleBackColor = true };
			CloseButton.Click += CloseButtonClick;

			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(484, 378);
			Controls.Add(artistsGroup);
			Controls.Add(labelsGroup);
			Controls.Add(CloseButton);
			CancelButton = CloseButton;
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "WhoIFollowGUI";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Who I follow";
			Load += WhoIFollowGUILoad;
		}
	}
}
