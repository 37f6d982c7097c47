/*
 * Groups the shortlist by store and lists each store with its track count and a status drawn from
 * a BuyStage kept per store. Selecting a row and pressing Add moves that store through its stages:
 * a Login stage opens the store's login page and becomes LoggedIn, and the next press opens each
 * add-to-cart address in the browser. After Load, stages change only through SetStage, which keeps
 * the dictionary, the Status column and the buttons in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Common;
using Core;
using Core.Analytics;
using Core.ShoppingCartLogic;

namespace Sollavan.ShoppingCart
{
	/// <summary>
	/// Buying the shortlist store by store, for users without an email login (with one, Buy
	/// shortlist goes to the profile page instead). Each store that sells some of the shortlisted
	/// tracks is listed with its tracks; adding puts them into that store's cart in the browser
	/// (passing the store's login page first where it has one) and records the tracks as added.
	/// </summary>
	public class MainShoppingCartUI : Form
	{
		private Dictionary<string, List<DLL_Track>> _tracksByStore = new Dictionary<string, List<DLL_Track>>();
		/// <summary>
		/// Load gives every store in _tracksByStore an entry here, which lets UpdateButtons and
		/// AddToCartButtonClick index it without a check.
		/// </summary>
		private readonly Dictionary<string, BuyStage> _stages = new Dictionary<string, BuyStage>();
		private Label IntroLabel;
		private ListView StoresListView;
		private Button AddToCartButton;
		private Button ViewCartButton;
		private Button CloseButton;

		public MainShoppingCartUI()
		{
			InitializeComponent();
		}

		private void MainShoppingCartUILoad(object sender, EventArgs e)
		{
			AppClient.ViewScreen(Core.Analytics.Screen.BuyShortlist);
			var shortlist = ShoppingCartHelper.GetShortlistTracks();
			_tracksByStore = ShoppingCartHelper.GetTracksByStore(shortlist);
			_stages.Clear();

			StoresListView.Items.Clear();
			foreach (var store in _tracksByStore.Keys)
			{
				_stages[store] = ShoppingCartHelper.GetStartingBuyStage(store);
				var item = new ListViewItem(store) { Tag = store };
				item.SubItems.Add(_tracksByStore[store].Count.ToString());
				item.SubItems.Add(StageText(_stages[store]));
				StoresListView.Items.Add(item);
			}

			// An empty shortlist and a shortlist no store sells get their own texts. Otherwise the
			// number shown is the size of the whole shortlist, not of one store.
			IntroLabel.Text = shortlist.Count == 0
				? "Your shortlist is empty."
				: _tracksByStore.Count == 0
					? "None of the stores you can buy from sells the tracks on your shortlist."
					: "Your shortlist's " + shortlist.Count + " tracks are sold at these stores. Select a store and add its tracks to your cart there.";
			UpdateButtons();
		}

		private static string StageText(BuyStage stage)
		{
			switch (stage)
			{
				case BuyStage.NotCapable:
					return "Can't buy here";
				case BuyStage.Login:
					return "Log in at the store, then add";
				case BuyStage.TracksAdded:
					return "Added to cart";
				// LoggedIn, AddingTracks and any other stage read as ready to add.
				default:
					return "Ready to add";
			}
		}

		private string SelectedStore
		{
			// Null unless exactly one row is selected. MultiSelect is off, so that means one row
			// or none.
			get { return StoresListView.SelectedItems.Count == 1 ? (string)StoresListView.SelectedItems[0].Tag : null; }
		}

		private void UpdateButtons()
		{
			var store = SelectedStore;
			AddToCartButton.Enabled = store != null && _stages[store] != BuyStage.NotCapable;
			AddToCartButton.Text = store != null && _stages[store] == BuyStage.Login ? "Log in at store" : "Add to cart";
			ViewCartButton.Enabled = store != null && !string.IsNullOrEmpty(ShoppingCartHelper.GetViewCartUrl(store));
		}

		private void StoresListViewSelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateButtons();
		}

		private void AddToCartButtonClick(object sender, EventArgs e)
		{
			var store = SelectedStore;
			if (store == null)
			{
				return;
			}

			if (_stages[store] == BuyStage.Login)
			{
				// The store's cart takes tracks only once the user is logged in there.
				NetworkHelper.OpenURLInBrowser(ShoppingCartHelper.GetCartLoginUrl(store));
				SetStage(store, BuyStage.LoggedIn);
				return;
			}

			SetStage(store, BuyStage.AddingTracks);
			var tracks = _tracksByStore[store];
			var urls = ShoppingCartHelper.GetAddToCartUrls(store, tracks);
			foreach (var url in urls)
			{
				NetworkHelper.OpenURLInBrowser(url);
			}

			// When the helper yields no address, the store is marked NotCapable, which disables
			// Add for it from then on. Otherwise the tracks are recorded and the event is sent
			// with their count.
			if (urls.Count > 0)
			{
				ShoppingCartHelper.RecordTracksAddedToStoreCart(store, tracks);
				AppClient.SendEventWithValue(Event.AddToStoreCart, tracks.Count);
				SetStage(store, BuyStage.TracksAdded);
			}
			else
			{
				SetStage(store, BuyStage.NotCapable);
			}
		}

		private void SetStage(string store, BuyStage stage)
		{
			_stages[store] = stage;
			foreach (ListViewItem item in StoresListView.Items)
			{
				if ((string)item.Tag == store)
				{
					// Sub-item 2 is the Status column.
					item.SubItems[2].Text = StageText(stage);
				}
			}
			UpdateButtons();
		}

		private void ViewCartButtonClick(object sender, EventArgs e)
		{
			var store = SelectedStore;
			if (store != null)
			{
				NetworkHelper.OpenURLInBrowser(ShoppingCartHelper.GetViewCartUrl(store));
			}
		}

		private void CloseButtonClick(object sender, EventArgs e)
		{
			Close();
		}

		private void InitializeComponent()
		{
			IntroLabel = new Label { Location = new Point(12, 12), Size = new Size(460, 34) };
			StoresListView = new ListView
			{
				Location = new Point(12, 50),
				Size = new Size(460, 200),
				View = View.Details,
				FullRowSelect = true,
				MultiSelect = false,
				HideSelection = false,
				Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
			};
			StoresListView.Columns.Add("Store", 200);
			StoresListView.Columns.Add("Tracks", 60);
			StoresListView.Columns.Add("Status", 180);
			StoresListView.SelectedIndexChanged += StoresListViewSelectedIndexChanged;

			AddToCartButton = new Button { Text = "Add to cart", Location = new Point(12, 258), Width = 110, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
			ViewCartButton = new Button { Text = "View cart", Location = new Point(130, 258), Width = 90, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
			CloseButton = new Button { Text = "Close", Location = new Point(392, 258), Width = 80, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
			AddToCartButton.Click += AddToCartButtonClick;
			ViewCartButton.Click += ViewCartButtonClick;
			CloseButton.Click += CloseButtonClick;

			SuspendLayout();
			ClientSize = new Size(484, 292);
			Controls.AddRange(new Control[] { IntroLabel, StoresListView, AddToCartButton, ViewCartButton, CloseButton });
			CancelButton = CloseButton;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Buy shortlist";
			Load += MainShoppingCartUILoad;
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
