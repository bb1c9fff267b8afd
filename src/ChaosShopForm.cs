/*
 * Shows a server-side chaos shop catalog in a dialog and buys packs through ChaosShop calls. On
 * Load, Reload fetches the catalog, keeps each usable pack dictionary in items and adds its label
 * to the list box at the same index. Selecting a row shows its details through ShowPack, and the
 * buy button sends that row's id through Purchase. Balance is taken only from server responses,
 * and -1 means unknown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Velrivia.PilotLauncher;

// In-launcher chaos shop. The server owns the catalog, price and the wallet;
// this form only presents the server's answer, asks for confirmation and reports the
// outcome honestly - it never deducts, grants or assumes success on its own.
internal sealed class ChaosShopForm : Form {
  private readonly LauncherIdentityV1 who;
  private readonly Label balance = new Label();
  private readonly Label details = new Label();
  private readonly Label note = new Label();
  private readonly ListBox packs = new ListBox();
  private readonly Button buy = new Button();
  private readonly Button close = new Button();
  /// <summary>
  /// Index-aligned with packs.Items: Reload appends to both together and skips an entry in both, so
  /// a list index always selects the matching dictionary.
  /// </summary>
  private readonly List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
  /// <summary>
  /// Any negative value makes RenderBalance show the unavailable text.
  /// </summary>
  internal int Balance = -1;
  /// <summary>
  /// Replaced only by a non-empty string rateNote from the catalog, and kept across later reloads.
  /// </summary>
  private string rateNote = "100 Хаосов = $1";

  public ChaosShopForm(LauncherIdentityV1 identity) {
    who = identity;
    Text = "Магазин Хаосов";
    ClientSize = new Size(520, 460);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    StartPosition = FormStartPosition.CenterParent;
    MaximizeBox = false;
    MinimizeBox = false;
    ShowInTaskbar = false;
    balance.SetBounds(16, 12, 488, 28);
    packs.SetBounds(16, 48, 488, 180);
    details.SetBounds(16, 236, 488, 72);
    buy.Text = "Купить (придёт на почту в игре)";
    buy.SetBounds(16, 316, 320, 36);
    close.Text = "Закрыть";
    close.SetBounds(348, 316, 156, 36);
    note.SetBounds(16, 360, 488, 80);
    Controls.AddRange(new Control[] { balance, packs, details, buy, close, note });
    packs.SelectedIndexChanged += delegate { ShowPack(); };
    buy.Click += delegate { Purchase(); };
    close.Click += delegate { DialogResult = DialogResult.OK; Close(); };
    // The catalog is first requested when the dialog loads, not in the constructor.
    Load += delegate { Reload(); };
  }

  // Repaints from the server's authoritative answer; touches no wallet state itself.
  private void Reload() {
    note.Text = "";
    Dictionary<string, object> response = ChaosShop.Catalog(who.Token);
    Balance = ChaosShop.BalanceOf(response);
    object rate;
    if (response.TryGetValue("rateNote", out rate) && rate is string && ((string)rate).Length > 0) rateNote = (string)rate;
    RenderBalance();
    items.Clear();
    packs.Items.Clear();
    object raw;
    if (response.TryGetValue("packs", out raw)) {
      IEnumerable list = raw as IEnumerable;
      // A string would enumerate characters and a dictionary its entries, so only a plain sequence
      // is walked as packs.
      if (list != null && !(raw is string) && !(raw is IDictionary)) {
        foreach (object candidate in list) {
          Dictionary<string, object> typed = candidate as Dictionary<string, object>;
          if (typed == null) {
            // A non-generic dictionary is copied with only its string keys kept.
            IDictionary generic = candidate as IDictionary;
            if (generic == null) continue;
            typed = new Dictionary<string, object>();
            foreach (DictionaryEntry entry in generic) {
              if (entry.Key is string) typed[(string)entry.Key] = entry.Value;
            }
          }
          object id;
          // Entries without a non-empty string id are dropped, so Purchase always finds an id for
          // a listed row.
          if (!typed.TryGetValue("id", out id) || !(id is string) || ((string)id).Length == 0) continue;
          object title;
          typed.TryGetValue("title", out title);
          items.Add(typed);
          packs.Items.Add(title as string ?? (string)id);
        }
      }
    }
    // Setting SelectedIndex raises SelectedIndexChanged, so ShowPack fills the details and enables
    // buying.
    if (packs.Items.Count > 0) packs.SelectedIndex = 0;
    else details.Text = "Наборы пока не предложены.";
    buy.Enabled = packs.SelectedIndex >= 0;
  }

  private void RenderBalance() {
    balance.Text = Balance < 0
      ? "Баланс недоступен"
      : "Баланс: " + Balance.ToString(CultureInfo.CurrentCulture) + " Хаосов (" + rateNote + ")";
  }

  private void ShowPack() {
    if (packs.SelectedIndex < 0 || packs.SelectedIndex >= items.Count) {
      details.Text = "";
      buy.Enabled = false;
      return;
    }
    Dictionary<string, object> item = items[packs.SelectedIndex];
    object title, description, price;
    item.TryGetValue("title", out title);
    item.TryGetValue("description", out description);
    item.TryGetValue("price", out price);
    string cost = "";
    // A price of 500 as a long or as "500" gives "Title · 500 CHS". A value Convert.ToInt32
    // rejects leaves cost empty, so only the title is shown.
    try { if (price != null) cost = Convert.ToInt32(price).ToString(CultureInfo.CurrentCulture); }
    catch (Exception) { }
    details.Text = (title as string ?? "") + (cost.Length == 0 ? "" : " · " + cost + " CHS")
      + "\n" + (description as string ?? "");
    buy.Enabled = true;
  }

  private void Purchase() {
    if (packs.SelectedIndex < 0 || packs.SelectedIndex >= items.Count) return;
    object idValue;
    items[packs.SelectedIndex].TryGetValue("id", out idValue);
    string id = idValue as string;
    if (string.IsNullOrEmpty(id)) return;
    // Disabled during the request so a second click cannot send a second purchase. The finally
    // block turns it back on.
    buy.Enabled = false;
    try {
      Dictionary<string, object> response = ChaosShop.Buy(who.Token, id);
      object okValue;
      bool ok = response.TryGetValue("ok", out okValue) && okValue is bool && (bool)okValue;
      // A missing or non-true ok flag surfaces as the raw message of this IOException, the same
      // way IOExceptions from Buy are shown.
      if (!ok) throw new IOException("CHAOS_SHOP_HTTP");
      int updated = ChaosShop.BalanceOf(response);
      // A response without a usable balance keeps the previous figure.
      if (updated >= 0) Balance = updated;
      ChaosShop.InvalidateHeadCache(LauncherPaths.SavedRoot());
      RenderBalance();
      note.Text = "Набор отправлен на внутриигровую почту! Зайдите в игру и заберите письмо.";
    } catch (IOException refused) {
      note.Text = refused.Message;
    } catch (Exception) {
      note.Text = "Покупка не выполнена. Повторите позже.";
    } finally {
      buy.Enabled = packs.SelectedIndex >= 0;
    }
  }
}
