/*
 * Drives the admin screens for voucher, purchase/expense and cash/bank lists, user editing, a
 * ledger search picker, and the sign-in and lock forms. Each list panel fetches its rows with Run,
 * passing its kind or account and the page's Days, then rebuilds Page.Box from the reply: chips or
 * a totals card first, then one Item per row. Each row gets a small object holding its JSON and
 * its panel, so it can open a document sheet or confirm a delete and then call the panel page's
 * Load. Callbacks are stored in nullable fields through ??=, so the same delegate is reused after
 * the first use. The login form signs in, retries once after a security check, stores the token,
 * and then loads the user and layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using static SollaVo.Screens;

namespace SollaVo;

static partial class AdminPanel
{
    // ====================================================================
    // VOUCHERS - Receipt (money in) and Payment (money out), each with its own number
    // ====================================================================

    private sealed class VoucherListPanel
    {
        /// <summary>
        /// Supplies Box, the container every render rebuilds, and Days, the period sent with each
        /// request.
        /// </summary>
        public ListPage Page;
        /// <summary>
        /// Goes into the request query and marks the selected chip, so it must be one of the
        /// VoucherKinds values.
        /// </summary>
        public string Kind;
        /// <summary>
        /// Created on the first render through ??= and then handed to every later chip row.
        /// </summary>
        public Action<string>? onKindChanged;
        /// <summary>
        /// Shared by all VoucherItem rows of this panel: the first row deleted creates it, and
        /// later rows reuse it. It only refers to the panel, so reuse is harmless.
        /// </summary>
        public Action<JsonObject>? onDeleted;

        /// <summary>
        /// Shows the waiting state in Box, then fetches; RenderVouchers receives the reply.
        /// </summary>
        internal void LoadVouchers()
        {
            Wait(Page.Box);
            Run("admin/vouchers?kind=" + Kind + "&days=" + Page.Days, null, RenderVouchers, null);
        }

        internal void RenderVouchers(JsonObject j)
        {
            // Clearing first makes a reload replace the list rather than append to it. The chips
            // are rebuilt on every render, so they always show the current Kind.
            Page.Box.Children.Clear();
            Page.Box.Children.Add(Chips(VoucherKinds, VoucherKindLabels, Kind, onKindChanged ??= SetKind));
            JsonArray vouchers = GetArray(j, "vouchers");
            // The chips are already added before this return, so the kind can still be switched
            // from an empty period.
            if (vouchers.Count == 0)
            {
                Note(Page.Box, "No vouchers in this period.");
                return;
            }
            foreach (JsonObject d in Each(vouchers))
            {
                // A new VoucherItem per row keeps that row's JSON, and the back reference lets a
                // delete reload this panel.
                var row = new VoucherItem { owner = this, data = d };
                string note = GetString(d, "note", "");
                // The note is appended only when non-empty, e.g. mode "cash" with note "advance"
                // gives "<day> · cash · advance", and without a note just "<day> · cash".
                string sub = Nice(GetString(d, "day", "")) + " · " + GetString(d, "mode", "") + (note.Length > 0 ? " · " + note : "");
                // Only kind "receipt" gets the success colour; payments and credit or debit notes
                // all show in orange.
                var colour = GetString(d, "kind", "") == "receipt" ? UiKit.SuccessColor : ORANGE;
                Page.Box.Children.Add(Item(GetString(d, "no", "") + " · " + GetString(d, "party", ""), sub,
                    Money(GetLong(d, "amount")), GetString(d, "label", ""), colour, row.ShowDocument));
            }
        }

        /// <summary>
        /// The kind is stored before Page.Load, so the reload queries the new kind.
        /// </summary>
        internal void SetKind(string value)
        {
            Kind = value;
            Page.Load();
        }
    }

    private sealed class VoucherItem
    {
        public JsonObject data;
        public VoucherListPanel owner;
        public Action? onDelete;
        public Action? onDeletePressed;

        internal void ShowDocument()
        {
            // isReceipt is fixed here from the row's kind and drives the PDF heading and party
            // label.
            var doc = new VoucherDocument { item = this, isReceipt = GetString(data, "kind", "") == "receipt" };
            string kind = GetString(data, "kind", "");
            // Example: kind "credit" with no "7" gives "credit note 7", kind "receipt" gives
            // "receipt 7", and any other kind falls to "payment 7".
            string title = (kind == "credit" || kind == "debit" ? kind + " note " : doc.isReceipt ? "receipt " : "payment ") + GetString(data, "no", "");
            // Delete is offered only with the 'd' right on "vouchers"; otherwise DocSheet gets
            // null in place of an action.
            Action? delete = Can("vouchers", 'd') ? (onDeletePressed ??= ConfirmDelete) : null;
            DocSheet(title, doc.BuildPdf, delete);
        }

        internal void ConfirmDelete()
        {
            // The confirm callback is cached on first use and reused if the sheet is opened again.
            Confirm("Delete " + GetString(data, "no", "") + "?", "This removes the voucher and its cash/bank entry.", "Delete",
                onDelete ??= DeleteVoucher);
        }

        internal void DeleteVoucher()
        {
            // The server receives only the row's id, read as a string.
            JsonObject body = BuildObject(new object[] { "id", GetString(data, "id", "") });
            Run("admin/voucher-delete", body, owner.onDeleted ??= (JsonObject r) =>
            {
                win.Toast("Deleted");
                owner.Page.Load();
            }, null);
        }
    }

    private sealed class VoucherDocument
    {
        public bool isReceipt;
        public VoucherItem item;

        /// <summary>
        /// DocSheet calls this builder with the shop object; each field is read again from the
        /// row's JSON.
        /// </summary>
        internal Pdf BuildPdf(JsonObject shop)
        {
            JsonObject d = item.data;
            // Credit and debit notes are sent to the party, so they are headed "To".
            string kind = GetString(d, "kind", "");
            bool isNote = kind == "credit" || kind == "debit";
            // Headings: credit or debit gives "CREDIT NOTE" or "DEBIT NOTE", a receipt gives
            // "RECEIPT VOUCHER", and anything else gives "PAYMENT VOUCHER". The party label is
            // "Received from" for receipts and "Paid to" for payments.
            return BuildDocumentPdf(shop, isNote ? kind.ToUpperInvariant() + " NOTE" : isReceipt ? "RECEIPT VOUCHER" : "PAYMENT VOUCHER", GetString(d, "no", ""), GetString(d, "day", ""),
                isReceipt ? "Received from" : isNote ? "To" : "Paid to", GetString(d, "party", ""), "",
                new[]
                {
                    new[] { "Mode", GetString(d, "mode", "") },
                    new[] { "Type", GetString(d, "label", "") },
                    new[] { "Against bill", GetString(d, "against", GetString(d, "billNo", "")) },
                    new[] { "Reference", GetString(d, "ref", "") },
                    new[] { "Amount", Money(GetLong(d, "amount")) },
                },
                null, GetLong(d, "amount"), GetString(d, "note", ""));
        }
    }

    // ====================================================================
    // LEDGER ENTRIES - purchases and expenses
    // ====================================================================

    private sealed class LedgerListPanel
    {
        /// <summary>
        /// Sent as the ledger kind, and also used as the key of the total read from the reply's
        /// totals.
        /// </summary>
        public string kind;
        public ListPage page;
        /// <summary>
        /// True gives purchase wording ("purchase entry", "Supplier"); false gives expense wording.
        /// </summary>
        public bool stock;
        /// <summary>
        /// Module key checked for the delete right on these entries.
        /// </summary>
        public string mod;
        public Action<JsonObject>? onDeleted;
        public Action<JsonObject>? onLoaded;

        /// <summary>
        /// Opens the editor for a new entry of this panel's kind.
        /// </summary>
        internal void EditLedger() => LedgerEdit(kind);

        internal void Reload()
        {
            Wait(page.Box);
            // The render callback is cached so each reload passes the same delegate.
            Run("admin/ledger?kind=" + kind + "&days=" + page.Days, null, onLoaded ??= RenderLedger, null);
        }

        internal void RenderLedger(JsonObject j)
        {
            page.Box.Children.Clear();
            JsonArray entries = GetArray(j, "entries");
            JsonObject totals = GetObject(j, "totals");
            if (totals != null)
            {
                StackPanel col = UiKit.Col(0);
                // The total comes from the totals key named by kind, so the server must report it
                // under that same key.
                AddKeyValue(col, "Total", Money(GetLong(totals, kind)));
                // The GST line appears only when tax is above zero.
                if (GetLong(totals, "tax") > 0)
                {
                    AddKeyValue(col, "GST paid", Money(GetLong(totals, "tax")));
                }
                page.Box.Children.Add(Card(col));
            }
            // The empty check comes after the totals card, so the totals still show for an empty
            // period.
            if (entries.Count == 0)
            {
                Note(page.Box, "Nothing in this period.");
                return;
            }
            foreach (JsonObject e in Each(entries))
            {
                var row = new LedgerEntryItem { owner = this, data = e };
                string billNo = GetString(e, "bill_no", "");
                // The bill number is added only when present, giving "<day> · <category>" or
                // "<day> · <category> · <bill_no>".
                string sub = Nice(GetString(e, "day", "")) + " · " + GetString(e, "category", "") + (billNo.Length > 0 ? " · " + billNo : "");
                page.Box.Children.Add(Item(GetString(e, "title", ""), sub, Money(GetLong(e, "amount")), null,
                    SollaVo.Theme2.MUTED, row.ShowDocument));
            }
        }
    }

    private sealed class LedgerEntryItem
    {
        public JsonObject data;
        public LedgerListPanel owner;
        public Func<JsonObject, Pdf>? pdfBuilder;
        public Action? onDelete;
        public Action? onDeletePressed;

        internal void ShowDocument()
        {
            // Sheet title, chosen by the owner's stock flag in the same way as the PDF heading.
            string title = owner.stock ? "purchase entry" : "expense voucher";
            Func<JsonObject, Pdf> build = pdfBuilder ??= BuildPdf;
            Action? delete = Can(owner.mod, 'd') ? (onDeletePressed ??= ConfirmDelete) : null;
            DocSheet(title, build, delete);
        }

        internal Pdf BuildPdf(JsonObject shop)
        {
            JsonObject d = data;
            // Each field accepts either key spelling: bill_no or billNo, party or supplier, and
            // below paid_from or paidFrom. The first key wins when both are present.
            return BuildDocumentPdf(shop, owner.stock ? "PURCHASE ENTRY" : "EXPENSE VOUCHER", GetString(d, "bill_no", GetString(d, "billNo", "")),
                GetString(d, "day", ""), owner.stock ? "Supplier" : "Paid to", GetString(d, "party", GetString(d, "supplier", "")), "",
                new[]
                {
                    new[] { "Details", GetString(d, "title", "") },
                    new[] { "Category", GetString(d, "category", "") },
                    new[] { "Paid from", GetString(d, "paid_from", GetString(d, "paidFrom", "")) },
                    new[] { "GST paid", GetLong(d, "tax") > 0 ? Money(GetLong(d, "tax")) : "" },
                    new[] { "Amount", Money(GetLong(d, "amount")) },
                },
                null, GetLong(d, "amount"), GetString(d, "note", ""));
        }

        internal void ConfirmDelete()
        {
            // The confirm text shows the entry's title and amount so the user can check which row
            // is being deleted.
            Confirm("Delete this entry?", GetString(data, "title", "") + " · " + Money(GetLong(data, "amount")), "Delete",
                onDelete ??= DeleteEntry);
        }

        internal void DeleteEntry()
        {
            JsonObject body = BuildObject(new object[] { "id", GetString(data, "id", "") });
            // Like the voucher list, the success callback lives on the panel and is shared by
            // every row.
            Run("admin/ledger-delete", body, owner.onDeleted ??= (JsonObject r) =>
            {
                win.Toast("Deleted");
                owner.page.Load();
            }, null);
        }
    }

    // ====================================================================
    // CASH / BANK - opening balance, ledger book
    // ====================================================================

    private sealed class CashBookListState
    {
        /// <summary>
        /// "cash" or "bank", set by the chips and sent as the acct query value.
        /// </summary>
        public string acct;
        public ListPage page;
        public Action<string>? onAccountChanged;
        public Action<JsonObject>? onDeleted;
        public Action<JsonObject>? onLoaded;

        internal void EditCash() => CashEdit(acct);

        internal void Reload()
        {
            Wait(page.Box);
            Run("admin/cash?acct=" + acct + "&days=" + page.Days, null, onLoaded ??= RenderCash, null);
        }

        internal void RenderCash(JsonObject j)
        {
            page.Box.Children.Clear();
            // Only two accounts exist here; choosing one goes through SetAccount and reloads.
            page.Box.Children.Add(Chips(new[] { "cash", "bank" }, new[] { "Cash book", "Bank book" }, acct, onAccountChanged ??= SetAccount));
            JsonObject totals = GetObject(j, "totals");
            // All four figures come from the server as they are; the panel does not compute the
            // closing balance.
            if (totals != null)
            {
                StackPanel col = UiKit.Col(0);
                AddKeyValue(col, "Opening", Money(GetLong(totals, "opening")));
                AddKeyValue(col, "Money in", Money(GetLong(totals, "in")));
                AddKeyValue(col, "Money out", Money(GetLong(totals, "out")));
                AddKeyValue(col, "Closing balance", Money(GetLong(totals, "closing")));
                page.Box.Children.Add(Card(col));
            }
            JsonArray entries = GetArray(j, "entries");
            if (entries.Count == 0)
            {
                Note(page.Box, "No entries in this period.");
                return;
            }
            foreach (JsonObject f in Each(entries))
            {
                var row = new CashEntryItem { owner = this, data = f };
                // Only dir "in" counts as incoming; any other value is shown with a minus sign.
                bool incoming = GetString(f, "dir", "") == "in";
                string title = GetString(f, "title", "");
                // Here the row's tap action is the delete itself, not a document. It is given only
                // when the row's "auto" string is empty and the user has the cash delete right, so
                // automatic entries have no tap action.
                Action? delete = GetString(f, "auto", "").Length == 0 && Can("cash", 'd') ? new Action(row.ConfirmDelete) : null;
                // An empty title falls back to the category, which also appears in the subtitle.
                page.Box.Children.Add(Item(title.Length == 0 ? GetString(f, "category", "") : title,
                    Nice(GetString(f, "day", "")) + " · " + GetString(f, "category", ""),
                    (incoming ? "+ " : "− ") + Money(GetLong(f, "amount")), null, SollaVo.Theme2.MUTED, delete));
            }
        }

        /// <summary>
        /// The account is stored before page.Load, so the reload queries the new book.
        /// </summary>
        internal void SetAccount(string value)
        {
            acct = value;
            page.Load();
        }
    }

    private sealed class CashEntryItem
    {
        public JsonObject data;
        public CashBookListState owner;
        public Action? onDelete;

        internal void ConfirmDelete()
        {
            Confirm("Delete this entry?", Money(GetLong(data, "amount")), "Delete", onDelete ??= DeleteEntry);
        }

        internal void DeleteEntry()
        {
            JsonObject body = BuildObject(new object[] { "id", GetString(data, "id", "") });
            Run("admin/cash-delete", body, owner.onDeleted ??= (JsonObject r) =>
            {
                win.Toast("Deleted");
                owner.page.Load();
            }, null);
        }
    }

    // ---------- users page: availability switch + full rights ----------------

    private sealed class UserEditState
    {
        /// <summary>
        /// The user being edited. originalUser is null when a user is being added, which switches
        /// SaveUser to "add".
        /// </summary>
        public JsonObject user;
        public ChoiceSelector role;
        public JsonObject data;
        public StackPanel rightsList;
        /// <summary>
        /// Maps each module key to four checkbox slots. A slot stays null when the module does not
        /// offer that action.
        /// </summary>
        public Dictionary<string, System.Windows.Controls.CheckBox[]> grid;
        public JsonObject originalUser;
        public Field name;
        public Field usernameField;
        public Field passwordField;
        public TextBlock statusText;
        public Action? back;
        public Action<JsonObject>? onSaved;
        public Action<JsonObject>? onSignedOut;
        public Action<JsonObject>? onUnlocked;
        public Action<JsonObject>? onDeleted;
        public Action? onConfirmDelete;

        internal void BuildRights()
        {
            JsonObject rights = GetObject(user, "rights");
            // Stored rights are used only when present and the selected role still matches the
            // user's role. Otherwise the preset for the selected role is used, or an empty object
            // when there is none.
            if (rights == null || role.Val != GetString(user, "role", ""))
            {
                rights = GetObject(GetObject(data, "presets"), role.Val) ?? new JsonObject();
            }
            rightsList.Children.Clear();
            grid.Clear();
            foreach (JsonObject mod in Each(GetArray(data, "mods")))
            {
                string key = GetString(mod, "k", "");
                // The "admin" module never gets a row or a grid entry, so SaveUser sends no rights
                // for it.
                if (key == "admin") continue;
                // A module without "acts" offers all four actions through the default string.
                string acts = GetString(mod, "acts", "vaed");
                var row = new Grid();
                // One double-width label column plus four equal columns; checkbox k goes in column
                // k + 1.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                for (int c = 0; c < 4; c++)
                {
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                }
                row.Children.Add(UiKit.CreateText(GetString(mod, "label", ""), 14, SollaVo.Theme2.INK, 700, true));
                var boxes = new System.Windows.Controls.CheckBox[4];
                for (int k = 0; k < 4; k++)
                {
                    // Slot k is shown only when the first character of ACTS[k] appears in the
                    // module's acts.
                    if (acts.IndexOf(ACTS[k][0]) < 0) continue;
                    var box = new System.Windows.Controls.CheckBox
                    {
                        Content = UiKit.CreateText(ACTL[k], 13, SollaVo.Theme2.INK, 500, true),
                        IsChecked = GetString(rights, key, "").Contains(ACTS[k]),
                        IsEnabled = role.Val != "admin",
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    SollaVo.Theme2.Style(box);
                    Grid.SetColumn(box, k + 1);
                    row.Children.Add(box);
                    boxes[k] = box;
                }
                // The entry is stored even when every slot is null, so SaveUser sends an empty
                // string for that module.
                grid[key] = boxes;
                var card = SollaVo.Theme2.Card(row, 10, 14);
                card.Margin = new Thickness(0, 0, 0, 6);
                rightsList.Children.Add(card);
            }
        }

        /// <summary>
        /// A role change rebuilds the grid from that role's preset. Switching back to the user's
        /// saved role brings the saved rights back.
        /// </summary>
        internal void OnRoleChanged(string value)
        {
            BuildRights();
        }

        internal void SaveUser()
        {
            var rights = new JsonObject();
            // Each module's rights string joins the ACTS entries of its checked boxes in slot
            // order. For example, slots 0 and 2 checked give ACTS[0] + ACTS[2], and no boxes give
            // "".
            foreach (var pair in grid)
            {
                var acts = new StringBuilder();
                for (int g = 0; g < 4; g++)
                {
                    if (pair.Value[g] != null && pair.Value[g].IsChecked == true)
                    {
                        acts.Append(ACTS[g]);
                    }
                }
                rights[pair.Key] = acts.ToString();
            }
            JsonObject body = BuildObject(new object[]
            {
                "action", originalUser == null ? "add" : "update",
                "name", name.Text.Trim(),
                "username", usernameField.Text.Trim().ToLowerInvariant(),
                "role", role.Val,
                "rights", rights,
            });
            // The password is checked and sent only when adding. An update never carries a
            // password, because resets go through ResetPassword.
            if (originalUser == null && !PwOk(passwordField.Text, statusText))
            {
                return;
            }
            if (originalUser == null)
            {
                body["password"] = passwordField.Text;
            }
            else
            {
                // An update identifies the user by the edited user's id.
                body["id"] = GetString(user, "id", "");
            }
            Busy(statusText);
            Run("admin/users", body, onSaved ??= OnSaved, statusText);
        }

        /// <summary>
        /// Shared by add and update; after the toast, Back runs first and then the caller's back
        /// callback.
        /// </summary>
        internal void OnSaved(JsonObject r)
        {
            win.Toast(originalUser == null ? "User added" : "Saved");
            Back();
            back?.Invoke();
        }

        internal void ResetPassword()
        {
            StackPanel body = UiKit.Col(0);
            // PW_MAX limits what can be typed; PwOk then checks the text before anything is sent.
            Field np = Text(body, "New password (8 to 15 characters)", "", false);
            np.Box.MaxLength = PW_MAX;
            TextBlock status = Status(body);
            body.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Primary("Save password", null, () =>
            {
                if (!PwOk(np.Text, status))
                {
                    return;
                }
                // On success the sheet is closed and the toast is shown; the reply's contents are
                // not used.
                Run("admin/users", BuildObject(new object[] { "action", "reset", "id", GetString(user, "id", ""), "password", np.Text }), r =>
                {
                    win.CloseOverlay();
                    win.Toast("Password changed. The user must sign in again.");
                }, status);
            }), 0, 12, 0, 0));
            win.Sheet("New password for " + GetString(user, "name", ""), body);
        }

        /// <summary>
        /// The user stays on this screen after a sign-out; only a toast confirms it.
        /// </summary>
        internal void SignOutUser()
        {
            Run("admin/users", BuildObject(new object[] { "action", "signout", "id", GetString(user, "id", "") }),
                onSignedOut ??= OnSignedOut, null);
        }

        internal void OnSignedOut(JsonObject r)
        {
            win.Toast(GetString(user, "name", "") + " is signed out");
        }

        internal void UnlockUser()
        {
            Run("admin/users", BuildObject(new object[] { "action", "unlock", "id", GetString(user, "id", "") }),
                onUnlocked ??= OnUnlocked, null);
        }

        /// <summary>
        /// Unlock, toggle and delete all leave the editor the same way: Back, then the back
        /// callback.
        /// </summary>
        internal void OnUnlocked(JsonObject r)
        {
            win.Toast("Unlocked");
            Back();
            back?.Invoke();
        }

        internal void ConfirmDeleteUser()
        {
            // The callback is cached, so reopening the confirm reuses the same delete delegate.
            Confirm("Delete " + GetString(user, "name", "") + "?", "They can no longer sign in. Their past work stays in the activity log.", "Delete",
                onConfirmDelete ??= DeleteUser);
        }

        internal void DeleteUser()
        {
            Run("admin/users", BuildObject(new object[] { "action", "delete", "id", GetString(user, "id", "") }),
                onDeleted ??= OnUserDeleted, null);
        }

        internal void OnUserDeleted(JsonObject r)
        {
            win.Toast("Deleted");
            Back();
            back?.Invoke();
        }
    }

    private sealed class UserActionState
    {
        /// <summary>
        /// The user's current state. The toggle requests the opposite state.
        /// </summary>
        public bool isEnabled;
        public UserEditState owner;
        public Action<JsonObject>? onToggled;

        internal void ToggleUser()
        {
            Run("admin/users", BuildObject(new object[] { "action", isEnabled ? "disable" : "enable", "id", GetString(owner.user, "id", "") }),
                onToggled ??= OnToggled, null);
        }

        internal void OnToggled(JsonObject r)
        {
            // isEnabled is not changed here, so the message reflects the state before the request:
            // true gives "Switched off".
            win.Toast(isEnabled ? "Switched off" : "Switched on");
            Back();
            owner.back?.Invoke();
        }
    }

    private sealed class LedgerPicker
    {
        public StackPanel rows;
        /// <summary>
        /// Each ledger as key, name and group. The key is passed on when a row is picked; the name
        /// and group are matched and shown.
        /// </summary>
        public List<(string key, string name, string group)> list;

        internal void Filter(string q)
        {
            rows.Children.Clear();
            // A null query becomes empty, which matches every ledger; matching is case-blind over
            // name and group together.
            q = (q ?? "").ToLowerInvariant();
            // Results are capped at 300 rows. For example, "ca" matches a ledger named "Cash" as
            // well as any ledger whose group contains "ca".
            foreach (var d in list.Where(z => (z.name + " " + z.group).ToLowerInvariant().Contains(q)).Take(300))
            {
                rows.Children.Add(Item(d.name, d.group, null, null, SollaVo.Theme2.BLUE, () =>
                {
                    // The overlay is closed before RLedger opens the chosen ledger.
                    win.CloseOverlay();
                    RLedger(d.key, d.name);
                }));
            }
        }
    }

    // ---------- login and lock screens ----------------------------------------

    private sealed class LoginForm
    {
        public Field usernameField;
        public PasswordBox passwordBox;
        public TextBlock statusText;
        public FrameworkElement page;

        internal async void SignIn()
        {
            string username = usernameField.Text.Trim().ToLowerInvariant();
            string password = passwordBox.Password;
            // Empty input is rejected before any request is made.
            if (username.Length == 0 || password.Length == 0)
            {
                statusText.Text = "Enter your username and password.";
                return;
            }
            statusText.Foreground = UiKit.ToBrush(SollaVo.Theme2.MUTED);
            statusText.Text = "Signing in…";
            try
            {
                // Device.Fill runs before Device.Stamp adds its data to the login body.
                await Device.Fill(currentUser);
                JsonObject body = Device.Stamp(BuildObject(new object[] { "username", username, "password", password }));
                JsonObject result;
                try
                {
                    result = await Call("admin/login", body);
                }
                catch (ApiError e) when (e.Code == 428)
                {
                    statusText.Foreground = UiKit.ToBrush(SollaVo.Theme2.MUTED);
                    statusText.Text = "Please complete the security check…";
                    string check = await Robot();
                    if (string.IsNullOrEmpty(check))
                    {
                        statusText.Foreground = UiKit.ToBrush(UiKit.RED);
                        statusText.Text = "Security check was closed. Click Sign in to try again.";
                        return;
                    }
                    body["turnstile"] = check;
                    statusText.Text = "Signing in…";
                    result = await Call("admin/login", body);
                }
                string token = GetString(result, "token", "");
                // A token shorter than 32 characters counts as a failed sign-in.
                if (token.Length < 32)
                {
                    statusText.Foreground = UiKit.ToBrush(UiKit.RED);
                    statusText.Text = "Sign-in did not return a token. Update the website files and try again.";
                    return;
                }
                // The token and username are stored before the mustChange check, so they stay set
                // when the forced password change opens.
                AuthToken = token;
                AppStore.Set("admUser", username);
                // A user who must change the password does so before any screen loads, and the
                // sign-in page stays open under it.
                if (GetBool(GetObject(result, "me"), "mustChange")) { statusText.Text = ""; Forced(false); return; }
                currentUser = await Call("admin/me", null);
                await LoadLayout();
                // The sign-in page is closed and dropped from open only after the user and layout
                // have loaded. A null page is skipped.
                if (page != null)
                {
                    win.ClosePage(page);
                    open.Remove(page);
                }
                Home();
                Welcome(false);
            }
            catch (ApiError e)
            {
                statusText.Foreground = UiKit.ToBrush(UiKit.RED);
                statusText.Text = e.Message;
            }
        }

        /// <summary>
        /// Enter in either field submits, the same as the Sign in button.
        /// </summary>
        internal void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                SignIn();
            }
        }
    }

    private sealed class LockForm
    {
        public PasswordBox passwordBox;
        public TextBlock statusText;

        internal async void Unlock()
        {
            // An empty password is rejected without contacting the server.
            if (passwordBox.Password.Length == 0)
            {
                statusText.Text = "Enter your password.";
                return;
            }
            statusText.Foreground = UiKit.ToBrush(SollaVo.Theme2.MUTED);
            statusText.Text = "Checking…";
            try
            {
                await Call("admin/unlock", BuildObject(new object[] { "password", passwordBox.Password }));
                // The view is unlocked and Touch is called only after the server accepts the
                // password. A rejection shows the server's message in red.
                UnlockView();
                Touch();
            }
            catch (ApiError e)
            {
                statusText.Foreground = UiKit.ToBrush(UiKit.RED);
                statusText.Text = e.Message;
            }
        }

        internal void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Unlock();
            }
        }
    }
}
