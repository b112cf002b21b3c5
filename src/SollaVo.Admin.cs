/*
 * Screens for one part of the admin area: editing a user with their role and rights, a task list
 * with a per-person dashboard, viewing, changing and setting the status of a task, a welcome popup
 * shown after sign-in, and sheets for passwords and the owner's name and username. Tasks keeps its
 * scope, status filter and chosen person in locals that its Load closure reads, and every chip or
 * row click changes them and calls Load again. TaskView and TaskEdit get that Load as their back
 * action, so after a server change they pop screens with Back() and then refresh the list. Welcome
 * and WelcomeMsgs both read the admin/welcome reply, and Welcome remembers its key in AppStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SollaVo;

static partial class AdminPanel
{
	// open a user (null = add new): name, username, password, role and rights
	static void UserEdit(JsonObject? u0, JsonObject data, Action back)
	{
		// One state object carries the data, the original user and the back action for every
		// handler wired below; when adding, user becomes a new empty object, so the GetString
		// calls that fill the fields return their defaults.
		var edit = new UserEditState { data = data, originalUser = u0, back = back };
		edit.user = u0 ?? new JsonObject();
		var body = Body();
		Push(u0 == null ? "Add user" : GetString(edit.user, "name"), body);
		edit.name = Text(body, "Person's name", GetString(edit.user, "name"));
		edit.usernameField = Text(body, "Username (small letters, numbers, dot, dash)", GetString(edit.user, "username"));
		// A password field exists only when adding; an existing user gets "Set a new password"
		// among the extra actions instead.
		edit.passwordField = u0 == null ? Text(body, "Password (8 to 15 characters, no spaces)") : null;
		if (edit.passwordField != null) edit.passwordField.Box.MaxLength = PW_MAX;
		// A user with no role yet is preselected as "staff".
		edit.role = Choice(body, "Role", new[] { "admin", "manager", "staff" }, new[] { "Admin (all rights, can manage users, can edit e-invoiced bills)", "Manager", "Staff" }, GetString(edit.user, "role", "staff"));
		// exactly what this user can do
		Label(body, "Rights (tick what this person can do)");
		// The grid and the rights column must exist before BuildRights runs, because it is called
		// right after they are attached to the body.
		edit.grid = new Dictionary<string, CheckBox[]>();
		edit.rightsList = UiKit.Col();
		body.Children.Add(edit.rightsList);
		edit.BuildRights();
		// Subscribed after the first BuildRights, so only later role picks reach OnRoleChanged.
		edit.role.Changed += edit.OnRoleChanged;
		edit.statusText = Status(body);
		body.Children.Add(UiKit.WithMargin(Theme2.Primary(u0 == null ? "Add user" : "Save changes", "i-check", edit.SaveUser), 0, 8, 0, 0));
		if (u0 is not null)
		{
			// Every extra action except the on/off toggle calls a method on the edit state; the
			// toggle lives on this wrapper, which holds isEnabled.
			var actions = new UserActionState { owner = edit };
			var more = new List<FrameworkElement>
			{
				Theme2.Ghost("Set a new password", "i-lock", actions.owner.ResetPassword),
				Theme2.Ghost("Sign out everywhere", "i-lock", actions.owner.SignOutUser),
			};
			// "Unlock sign-in" is offered only while the user's "locked" flag is true.
			if (GetBool(actions.owner.user, "locked"))
				more.Add(Theme2.Ghost("Unlock sign-in", "i-play", actions.owner.UnlockUser));
			// Read once when the screen is built; the button's text and icon are chosen from this
			// value.
			actions.isEnabled = GetBool(actions.owner.user, "active");
			more.Add(Theme2.Ghost(actions.isEnabled ? "Switch off this user" : "Switch on this user", actions.isEnabled ? "i-stop" : "i-play", actions.ToggleUser));
			more.Add(Theme2.Ghost("Delete this user", "i-trash", actions.owner.ConfirmDeleteUser));
			body.Children.Add(UiKit.WithMargin(UiKit.Grid(more, 240, 10, 3), 0, 12, 0, 0));
		}
	}

	// --- Tasks ---------------------------------------------------------------

	static Color TaskStatusColor(string s)
		=> s switch { "done" => UiKit.SuccessColor, "progress" => Theme2.BLUE, "cancelled" => Theme2.FAINT, _ => UiKit.ParseColor("#D97706") };

	/// <summary>
	/// Checks run in this order: no due date, then overdue, then due today; a task with a date that
	/// is both overdue and due today gets "Overdue since …".
	/// </summary>
	static string DueText(JsonObject t)
	{
		string d = GetString(t, "due");
		if (d.Length == 0) return "No due date";
		if (GetBool(t, "overdue")) return "Overdue since " + Nice(d);
		if (GetBool(t, "dueToday")) return "Due today";
		return "Due " + Nice(d);
	}

	// welcome popup after a sign-in; shown again only when the server's key changes (or when forced)
	static async void Welcome(bool force)
	{
		JsonObject w;
		// Any failure of the call ends quietly, so no popup appears.
		try { w = await Call("admin/welcome"); } catch { return; }
		string key = GetString(w, "key");
		// Unless forced, a key equal to the stored one ends here; the new key is stored before the
		// popup is built, so it counts as seen from this point.
		if (!force && key == AppStore.Get("admWelc", "")) return;
		AppStore.Set("admWelc", key);

		var box = UiKit.Col();
		var head = UiKit.Col();
		head.Children.Add(UiKit.CreateText(GetString(w, "greet"), 12.5, System.Windows.Media.Colors.White, 700));
		head.Children.Add(UiKit.WithMargin(UiKit.CreateText(GetString(w, "title"), 22, System.Windows.Media.Colors.White, 800), 0, 2, 0, 0));
		// brand bar behind greeting
		var brandCard = Theme2.Card(head, 16, 18);
		brandCard.Background = UiKit.ToBrush(Theme2.BLUE);
		brandCard.Margin = new Thickness(0, 0, 0, 12);
		box.Children.Add(brandCard);

		box.Children.Add(UiKit.CreateText(GetString(w, "message"), 15, Theme2.INK, 500));
		// last sign-in time (only when this is a return sign-in)
		if (!GetBool(w, "first") && GetLong(w, "prevAt") > 0)
			box.Children.Add(UiKit.WithMargin(UiKit.CreateText("Your last sign-in: " + When(GetLong(w, "prevAt")), 12.5, Theme2.MUTED, 500), 0, 6, 0, 0));

		var ts = GetArray(w, "tasks");
		// A missing "counts" object becomes an empty one, so the reads below still have an object
		// to work on.
		var cnt = GetObject(w, "counts") ?? new JsonObject();
		if (ts.Count > 0)
		{
			long open = GetLong(cnt, "open"), ov = GetLong(cnt, "overdue"), td = GetLong(cnt, "dueToday");
			// With open 1, overdue 2 and dueToday 0 this reads "Reminder: you have 1 open task (2
			// overdue)"; the plural "s" is dropped only for exactly one.
			box.Children.Add(UiKit.WithMargin(UiKit.CreateText($"Reminder: you have {open} open task{(open == 1 ? "" : "s")}" + (ov > 0 ? $" ({ov} overdue)" : "") + (td > 0 ? $" · {td} due today" : ""), 14.5, Theme2.INK, 800), 0, 14, 0, 8));
			// At most six tasks are listed; an overdue task shows "Overdue" in red in place of its
			// status label.
			foreach (var t in Each(ts).Take(6))
				box.Children.Add(Item(GetString(t, "title"),
					GetString(t, "no") + " · " + GetString(t, "priorityLabel") + " · " + DueText(t) + " · from " + GetString(t, "byName"),
					null, GetBool(t, "overdue") ? "Overdue" : GetString(t, "statusLabel"), GetBool(t, "overdue") ? UiKit.RED : TaskStatusColor(GetString(t, "status")), null));
			// With 9 tasks, three are left out and the line reads "and 3 more in Tasks.".
			if (ts.Count > 6)
				box.Children.Add(Theme2.Paragraph($"and {ts.Count - 6} more in Tasks.", 14));
		}
		else
			box.Children.Add(UiKit.WithMargin(UiKit.CreateText("You have no pending tasks right now.", 14, UiKit.SuccessColor, 700), 0, 12, 0, 4));

		// The overlay is closed before Tasks opens, so the task page is not left under the sheet.
		box.Children.Add(UiKit.WithMargin(Theme2.Primary("Open my tasks", "i-check", () => { win.CloseOverlay(); Tasks(); }), 0, 12, 0, 0));
		box.Children.Add(UiKit.WithMargin(Theme2.Ghost(ts.Count > 0 ? "Remind me later" : "Continue", null, () => win.CloseOverlay()), 0, 8, 0, 0));
		win.Sheet(GetBool(w, "first") ? "Welcome" : "Welcome back", box);
	}

	static void Tasks()
	{
		// These locals outlive each reload: the closures below read and change them, and Load
		// sends them to the server.
		string scope = "mine";
		string filt = "open";
		string who = "";
		JsonObject? data = null;
		ListPage? p = null;
		// p is only assigned on the next lines, but the click runs later, by which point it is
		// set; nothing happens until a first reply has filled data.
		FrameworkElement add = Link("Assign a task", () => { if (data is not null) TaskEdit(null, data, p!.Load); });
		// Hidden until a reply says canAssign.
		add.Visibility = Visibility.Collapsed;
		p = new ListPage("Tasks", add, false);
		p.Load = () => {
			Wait(p.Box);
			// The person filter is added only when one is chosen, and URL-encoded.
			Run("admin/tasks?scope=" + scope + "&status=" + filt + (who.Length == 0 ? "" : "&user=" + UrlEncode(who)), null, j =>
			{
				data = j;
				var col = p.Box;
				col.Children.Clear();
				// When the reply's scope is not "all", scope falls back to "mine", so the chips
				// and the "all" block below match what the server sent.
				if (GetString(j, "scope") != "all")
					scope = "mine";
				add.Visibility = GetBool(j, "canAssign") ? Visibility.Visible : Visibility.Collapsed;
				// my tasks / all tasks scope
				if (GetBool(j, "canAll"))
					col.Children.Add(Chips(new[] { "mine", "all" }, new[] { "My tasks", "All tasks (team)" }, scope, s => { scope = s; who = ""; p.Load(); }));
				// dashboard boxes
				var cnt = GetObject(j, "counts") ?? new JsonObject();
				col.Children.Add(UiKit.WithMargin(UiKit.Grid(new List<FrameworkElement>
				{
					TaskKpiCard("Pending", GetLong(cnt, "pending"), UiKit.ParseColor("#D97706")),
					TaskKpiCard("In progress", GetLong(cnt, "progress"), Theme2.BLUE),
					TaskKpiCard("Completed", GetLong(cnt, "done"), UiKit.SuccessColor),
					TaskKpiCard("Overdue", GetLong(cnt, "overdue"), UiKit.RED),
				}, 200, 10, 4), 0, 0, 0, 12));
				// filter chips with counts
				long[] v = { GetLong(cnt, "open"), GetLong(cnt, "pending"), GetLong(cnt, "progress"), GetLong(cnt, "overdue"), GetLong(cnt, "done"), GetLong(cnt, "cancelled"), GetLong(cnt, "total") };
				// Each label pairs the filter's label with the count at the same index in v; a
				// count of 5 gives "<label> (5)".
				var lbl = new string[TaskFilterValues.Length];
				for (int i = 0; i < TaskFilterValues.Length; i++)
					lbl[i] = TaskFilterLabels[i] + " (" + v[i] + ")";
				col.Children.Add(Chips(TaskFilterValues, lbl, filt, n => { filt = n; p.Load(); }));
				// per-assignee dashboard
				if (scope == "all")
				{
					var urows = GetArray(j, "byUser");
					// With a person chosen, their name is looked up in byUser; if no row has that
					// id, the id itself is shown.
					if (who.Length > 0)
					{
						string wn = who;
						foreach (var u in Each(urows))
							if (GetString(u, "id") == who)
								wn = GetString(u, "name");
						col.Children.Add(UiKit.WithMargin(Link($"Showing {wn} only · show everyone", () => { who = ""; p.Load(); }), 0, 0, 0, 8));
					}
					else if (urows.Count > 0)
					{
						col.Children.Add(Theme2.Section("Task dashboard by person"));
						foreach (var u in Each(urows))
						{
							// People with no tasks at all get no row.
							if (GetLong(u, "total") == 0) continue;
							var uu = u;
							// Integer percentage of done over done plus open: done 3, open 1 gives
							// 300 / 4 = 75; both zero gives 0 and avoids dividing by zero.
							long done = GetLong(u, "done"), op = GetLong(u, "open"), pct = done + op > 0 ? done * 100 / (done + op) : 0;
							col.Children.Add(Item(GetString(u, "name"),
								GetLong(u, "pending") + " pending · " + GetLong(u, "progress") + " in progress · " + done + " completed · " + pct + "% done",
								null, GetLong(u, "overdue") > 0 ? GetLong(u, "overdue") + " overdue" : op + " open",
								GetLong(u, "overdue") > 0 ? UiKit.RED : Theme2.BLUE, () => { who = GetString(uu, "id"); filt = "open"; p.Load(); }));
						}
					}
					col.Children.Add(Theme2.Section("All tasks"));
				}
				var ts = GetArray(j, "tasks");
				// The empty-list note depends on the filter: "open" gets the "Well done" text.
				if (ts.Count == 0)
					Note(col, filt == "open" ? "No open tasks. Well done." : "No tasks here.");
				foreach (var t in Each(ts))
				{
					var tt = t;
					col.Children.Add(Item(GetString(t, "title"),
						GetString(t, "no") + " · To " + GetString(t, "assigneeName") + " · by " + GetString(t, "byName") + "\n" +
						DueText(t) + (GetString(t, "priority") == "normal" ? "" : " · " + GetString(t, "priorityLabel") + " priority"),
						null, GetBool(t, "overdue") ? "Overdue" : GetString(t, "statusLabel"), GetBool(t, "overdue") ? UiKit.RED : TaskStatusColor(GetString(t, "status")),
						() => TaskView(tt, data, p.Load)));
				}
				var more = new List<FrameworkElement>();
				if (GetBool(j, "canAssign"))
					more.Add(Theme2.Primary("Assign a new task", "i-new", () => TaskEdit(null, data, p.Load)));
				if (IsAdmin)
					more.Add(Theme2.Ghost("Welcome messages", "i-text", WelcomeMsgs));
				if (more.Count > 0)
					col.Children.Add(UiKit.WithMargin(UiKit.Grid(more, 260, 10, 3), 0, 8, 0, 0));
			});
		};
		// First load; later loads come only from clicks and from screens handed p.Load.
		p.Load();
	}

	// one dashboard box: coloured bar, label and number
	static FrameworkElement TaskKpiCard(string label, long n, Color c)
	{
		// Layout from top to bottom: a short bar in the given colour, the muted label, then the
		// number in the same colour.
		var body = UiKit.Col();
		body.Children.Add(new System.Windows.Controls.Border
		{
			Width = 28, Height = 5, CornerRadius = new CornerRadius(3),
			Background = UiKit.ToBrush(c), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
		});
		body.Children.Add(UiKit.WithMargin(UiKit.CreateText(label, 13, Theme2.MUTED, 700, false), 0, 8, 0, 2));
		body.Children.Add(UiKit.CreateText(n.ToString(), 24, c, 800, false));
		return Theme2.Card(body);
	}

	static void TaskView(JsonObject t, JsonObject? data, Action back)
	{
		var b = Body();
		Push(GetString(t, "no"), b);
		var box = UiKit.Col();
		box.Children.Add(UiKit.WithMargin(UiKit.CreateText(GetString(t, "title"), 18, Theme2.INK, 800), 0, 0, 0, 6));
		AddKeyValue(box, "Status", GetString(t, "statusLabel"));
		AddKeyValue(box, "Assigned to", GetString(t, "assigneeName"));
		AddKeyValue(box, "Assigned by", GetString(t, "byName"));
		AddKeyValue(box, "Priority", GetString(t, "priorityLabel"));
		AddKeyValue(box, "Due", DueText(t));
		AddKeyValue(box, "Created", When(GetLong(t, "created")));
		if (GetString(t, "status") == "done" && GetLong(t, "doneAt") > 0)
			AddKeyValue(box, "Completed", When(GetLong(t, "doneAt")) + (GetString(t, "doneNote").Length == 0 ? "" : " · " + GetString(t, "doneNote")));
		b.Children.Add(Card(box));
		if (GetString(t, "notes").Length > 0)
		{
			var nb = UiKit.Col();
			nb.Children.Add(UiKit.CreateText("Details", 13, Theme2.MUTED, 700));
			nb.Children.Add(UiKit.CreateText(GetString(t, "notes"), 14.5, Theme2.INK, 500));
			b.Children.Add(Card(nb));
		}
		// With no data, an empty object is read, so me is whatever GetString returns for a missing
		// key, and canEdit and canDelete are read from that same empty object.
		string me = GetString(data ?? new JsonObject(), "me");
		string st = GetString(t, "status");
		bool isAssignee = me == GetString(t, "assignee");
		bool isBy = me == GetString(t, "byId");
		bool canEdit = GetBool(data ?? new JsonObject(), "canEdit");
		// the assignee, the assigner or an editor gets the status actions
		var acts = new List<FrameworkElement>();
		// Status actions follow the status: pending can be started, pending or in progress can be
		// completed, done or cancelled can be reopened.
		if (isAssignee || isBy || canEdit)
		{
			if (st == "pending")
				acts.Add(Theme2.Ghost("Start working on it", "i-play", () => SetTaskStatus(t, "progress", "", back)));
			if (st == "pending" || st == "progress")
				acts.Add(Theme2.Primary("Mark completed", "i-check", () =>
				{
					var sw = UiKit.Col();
					Screens.Field note = Text(sw, "Short note (optional)");
					// The sheet closes before the request, and the optional note goes with the
					// "done" status.
					sw.Children.Add(UiKit.WithMargin(Theme2.Primary("Mark completed", "i-check", () => { win.CloseOverlay(); SetTaskStatus(t, "done", note.Text, back); }), 0, 12, 0, 0));
					win.Sheet("Complete " + GetString(t, "no"), sw);
				}));
			if (st == "done" || st == "cancelled")
				acts.Add(Theme2.Ghost("Reopen", "i-redo", () => SetTaskStatus(t, "pending", "", back)));
		}
		// changing and cancelling is for the person who assigned it or an editor
		if (isBy || canEdit)
		{
			if (st == "pending" || st == "progress")
			{
				acts.Add(Theme2.Ghost("Change task", "i-text", () => TaskEdit(t, data!, back)));
				acts.Add(Theme2.Ghost("Cancel task", "i-stop", () => win.Dialog("i-stop", UiKit.RED, "Cancel this task?",
					GetString(t, "title"), "Cancel task", () => SetTaskStatus(t, "cancelled", "", back), "Keep")));
			}
		}
		// Deleting needs the assigner or canDelete, whatever the task's status.
		if (isBy || GetBool(data ?? new JsonObject(), "canDelete"))
			acts.Add(Theme2.Ghost("Delete task", "i-trash", () => Confirm("Delete this task?", GetString(t, "title"), "Delete", () =>
			{
				Run("admin/task-delete", BuildObject("id", GetString(t, "id")), r =>
				{
					win.Toast("Task deleted");
					// Back pops this task view; back then reloads the screen that opened it.
					Back();
					back?.Invoke();
				});
			})));
		if (acts.Count > 0)
			b.Children.Add(UiKit.WithMargin(UiKit.Grid(acts, 240, 10, 3), 0, 0, 0, 12));
		var hist = GetArray(t, "history");
		if (hist.Count > 0)
		{
			b.Children.Add(Theme2.Section("History"));
			var hb = UiKit.Col();
			// History is listed in the reverse of the array's order.
			foreach (var x in Each(hist).Reverse())
				hb.Children.Add(UiKit.WithMargin(UiKit.CreateText(When(GetLong(x, "at")) + " · " + GetString(x, "by") + ": " + GetString(x, "what"), 13, Theme2.MUTED, 500), 0, 2, 0, 2));
			b.Children.Add(Card(hb));
		}
	}

	static void SetTaskStatus(JsonObject t, string st, string note, Action back)
	{
		// A null note is sent as an empty string.
		Run("admin/task-status", BuildObject("id", GetString(t, "id"), "status", st, "note", note ?? ""), r =>
		{
			// The toast shows the status label from the server's reply, not the value that was
			// sent.
			win.Toast(GetString(t, "no") + ": " + GetString(r, "statusLabel"));
			Back();
			back?.Invoke();
		});
	}

	static void TaskEdit(JsonObject? t0, JsonObject data, Action back)
	{
		var t = t0 ?? new JsonObject();
		var b = Body();
		Push(t0 == null ? "Assign a task" : "Change " + GetString(t, "no"), b);
		Screens.Field title = Text(b, "Task", GetString(t, "title"));
		var users = Each(GetArray(data, "users")).ToList();
		// The empty first value makes "Choose a person…" the default, which the check before
		// saving rejects.
		var uv = new List<string> { "" };
		var ul = new List<string> { "Choose a person…" };
		foreach (var u in users)
		{
			uv.Add(GetString(u, "id"));
			// The username is added only when present: name "Ana", username "ana" gives "Ana
			// (@ana)".
			ul.Add(GetString(u, "name") + (GetString(u, "username").Length > 0 ? " (@" + GetString(u, "username") + ")" : ""));
		}
		ChoiceSelector who = Choice(b, "Assign to", uv.ToArray(), ul.ToArray(), GetString(t, "assignee"));
		// A task with no priority is preset to "normal".
		ChoiceSelector pr = Choice(b, "Priority", TaskPriorities, TaskPriorityLabels, GetString(t, "priority", "normal"));
		DatePicker due = Date(b, "Due date (optional, leave empty for none)", GetString(t, "due"));
		Screens.Field notes = Text(b, "Details (optional)", GetString(t, "notes"), true);
		var st = Status(b);
		b.Children.Add(UiKit.WithMargin(Theme2.Primary(t0 == null ? "Assign task" : "Save changes", "i-check", () =>
		{
			if (title.Text.Trim().Length == 0) { st.Text = "Enter what the task is."; return; }
			if (who.Val.Length == 0) { st.Text = "Choose who should do this task."; return; }
			var body = BuildObject("title", title.Text.Trim(), "assignee", who.Val, "priority", pr.Val,
				"due", due.SelectedDate is null ? "" : FormatYmd(due), "notes", notes.Text.Trim());
			// An id in the body means change; without one the server is asked to create a task.
			if (t0 is not null) body["id"] = GetString(t, "id");
			Busy(st);
			Run("admin/task", body, r =>
			{
				win.Toast(t0 == null ? GetString(r, "no") + " assigned to " + GetString(r, "assigneeName") : "Task changed");
				Back();
				// A change was opened from the task view, so both the editor and the view are
				// popped before back reloads the list.
				if (t0 is not null) Back();
				back?.Invoke();
			}, st);
		}), 0, 8, 0, 0));
	}

	// welcome message texts (first sign-in and every next sign-in)
	static async void WelcomeMsgs()
	{
		JsonObject w;
		// Only ApiError is caught and shown as a toast.
		try { w = await Call("admin/welcome"); }
		catch (ApiError e) { win.Toast(e.Message); return; }
		var m = GetObject(w, "msgs") ?? new JsonObject();
		var box = UiKit.Col();
		// "{name}" in the first message stands for the person's name, per the field label.
		Screens.Field fi = Text(box, "First sign-in (new user). Use {name} for the person's name.", GetString(m, "first"), true);
		Screens.Field bk = Text(box, "Every next sign-in (welcome back)", GetString(m, "back"), true);
		var st = Status(box);
		box.Children.Add(UiKit.WithMargin(Theme2.Primary("Save messages", null, () =>
		{
			Run("admin/welcome-msg", BuildObject("first", fi.Text, "back", bk.Text), r =>
			{
				win.CloseOverlay();
				win.Toast("Welcome messages saved");
			}, st);
		}), 0, 12, 0, 0));
		win.Sheet("Welcome messages", box);
	}

	// change my own password (everyone); owner can sign out their other devices
	static void MyPassword()
	{
		var box = UiKit.Col();
		PasswordBox cur = Pass(box, "Current password");
		PasswordBox nx = Pass(box, "New password (8 to 15 characters)");
		// The box caps input at PW_MAX; PwOk checks the password before sending.
		nx.MaxLength = PW_MAX;
		var st = Status(box);
		box.Children.Add(UiKit.WithMargin(Theme2.Primary("Change password", null, () =>
		{
			// If PwOk rejects the new password, no request is sent; the status line is passed to
			// it.
			if (!PwOk(nx.Password, st)) return;
			Run("admin/password", BuildObject("current", cur.Password, "next", nx.Password), r =>
			{
				win.CloseOverlay();
				win.Toast("Password changed");
			}, st);
		}), 0, 12, 0, 0));
		// Only the owner gets the sign-out-other-devices button.
		if (Owner)
			box.Children.Add(UiKit.WithMargin(Theme2.Ghost("Sign out my other devices", "i-lock", () =>
			{
				// No status line is passed here; success shows a toast.
				Run("admin/users", BuildObject("action", "signout-owner"), r => win.Toast("Other devices are signed out"), null);
			}), 0, 10, 0, 0));
		win.Sheet("My password", box);
	}

	static void OwnerName()
	{
		var box = UiKit.Col();
		Screens.Field nm = Text(box, "Admin name (for example your own name)", GetString(currentUser, "name"));
		var st = Status(box);
		box.Children.Add(UiKit.WithMargin(Theme2.Primary("Save", null, () =>
		{
			Run("admin/users", BuildObject("action", "owner-name", "name", nm.Text.Trim()), r =>
			{
				win.CloseOverlay();
				// The cached currentUser takes the name the server echoes back, not the typed
				// text.
				currentUser["name"] = GetString(r, "name");
				win.Toast("Admin name is now " + GetString(r, "name"));
			}, st);
		}), 0, 12, 0, 0));
		win.Sheet("Admin name", box);
	}

	static void OwnerUsername()
	{
		var box = UiKit.Col();
		Screens.Field un = Text(box, "New owner username", GetString(currentUser, "username"));
		var st = Status(box);
		box.Children.Add(UiKit.WithMargin(Theme2.Primary("Save", null, () =>
		{
			// The username is trimmed and lowercased before sending.
			Run("admin/users", BuildObject("action", "owner-username", "username", un.Text.Trim().ToLowerInvariant()), r =>
			{
				win.CloseOverlay();
				currentUser["username"] = GetString(r, "username");
				// The new username is also stored under "admUser" in AppStore, next to updating
				// the in-memory user.
				AppStore.Set("admUser", GetString(r, "username"));
				win.Toast("Owner username is now " + GetString(r, "username"));
			}, st);
		}), 0, 12, 0, 0));
		win.Sheet("Owner username", box);
	}

	/// <summary>
	/// A positive value is a debit and a negative one a credit: 500 gives Money(500) + " Dr", -500
	/// gives Money(500) + " Cr", zero gets no suffix.
	/// </summary>
	static string DebitCreditText(long v) => v == 0 ? Money(0) : Money(Math.Abs(v)) + (v > 0 ? " Dr" : " Cr");
	/// <summary>
	/// Empty when the reply has no fromDay; otherwise both days are formatted and joined with a
	/// dash.
	/// </summary>
	static string Period(JsonObject j) => j["fromDay"] is null ? "" : Nice(GetString(j, "fromDay")) + " – " + Nice(GetString(j, "toDay"));
}
