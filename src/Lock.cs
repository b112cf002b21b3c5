/*
 * Guards access behind an optional numeric PIN stored under the "aiPin" preference as a Base64
 * salt and a Base64 PBKDF2-HMAC-SHA256 digest joined by ':'. Create collects and confirms a PIN
 * and hands it to SetPin. Prompt derives the same digest from typed input and compares it with the
 * stored one. Prompt and Create each place a card in the MainWindow overlay, lock the overlay, and
 * report through callbacks. The failure count and lockout deadline are static, so they carry
 * across prompts for the life of the process and reset only on a correct PIN. Remove goes through
 * Prompt before deleting the entry, while Reset deletes it with no check.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SollaVo
{
    // Optional app lock — PIN is stored as a salted PBKDF2 hash
    internal static class Lock
    {
        /// <summary>
        /// Counts wrong entries since the last success and is shared by every Prompt. It sets both
        /// the tries-left message and the lockout length.
        /// </summary>
        private static int fails;
        /// <summary>
        /// Holds the deadline before which Unlock refuses to check any PIN. MinValue means no
        /// lockout is active.
        /// </summary>
        private static DateTime waitUntil = DateTime.MinValue;

        /// <summary>
        /// False when the stored value is empty or absent, since it is read with an empty default.
        /// </summary>
        public static bool HasPin => AppStore.Get("aiPin", "").Length > 0;

        private static string Hash(string pin, byte[] salt) =>
            Convert.ToBase64String(Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, 150_000));

        /// <summary>
        /// Computes a single PBKDF2 block with HMAC-SHA256. U1 is the HMAC of the salt followed by
        /// the 4-byte big-endian block index 1. Each later U is the HMAC of the previous one and is
        /// XORed into the result, so the output is always 32 bytes. With iter at 1 or less the loop
        /// is skipped and U1 is returned.
        /// </summary>
        public static byte[] Pbkdf2(byte[] pass, byte[] salt, int iter)
        {
            using var h = new HMACSHA256(pass);
            var block = new byte[salt.Length + 4];
            Buffer.BlockCopy(salt, 0, block, 0, salt.Length);
            // Only the last byte is set, so the four bytes after the salt read as big-endian 1.
            block[^1] = 1;
            var u = h.ComputeHash(block);
            var res = (byte[])u.Clone();
            for (int i = 1; i < iter; i++)
            {
                u = h.ComputeHash(u);
                for (int k = 0; k < res.Length; k++) res[k] ^= u[k];
            }
            return res;
        }

        private static void SetPin(string pin)
        {
            // A fresh random 16-byte salt per call makes the same PIN produce a different stored
            // string each time. Any existing PIN is overwritten.
            var salt = RandomNumberGenerator.GetBytes(16);
            AppStore.Set("aiPin", Convert.ToBase64String(salt) + ":" + Hash(pin, salt));
        }

        private static bool Check(string pin)
        {
            try
            {
                // Base64 never contains ':', so a well-formed entry splits into exactly two parts.
                // An empty or absent value yields one part and fails.
                var parts = AppStore.Get("aiPin", "").Split(':');
                if (parts.Length != 2) return false;
                // Malformed Base64 here or below throws FormatException, which the catch turns
                // into a wrong-PIN result.
                var salt = Convert.FromBase64String(parts[0]);
                // The digest is decoded back to bytes so both sides are compared as raw 32-byte
                // values.
                var calc = Convert.FromBase64String(Hash(pin, salt));
                var stored = Convert.FromBase64String(parts[1]);
                // The comparison time does not depend on where the bytes differ. Arrays of
                // different lengths return false.
                return CryptographicOperations.FixedTimeEquals(stored, calc);
            }
            catch { return false; }
        }

        private static PasswordBox PinBox()
        {
            var b = new PasswordBox
            {
                FontSize = 22 * UiKit.TextScale,
                MaxLength = 8,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(10, 10, 10, 10),
                Background = UiKit.ToBrush(UiKit.SURF2),
                Foreground = UiKit.ToBrush(UiKit.TEXT),
                BorderBrush = UiKit.ToBrush(UiKit.LINE),
                BorderThickness = new Thickness(1.5),
                CaretBrush = UiKit.ToBrush(UiKit.BRAND),
                PasswordChar = '●',
                Margin = new Thickness(0, 16, 0, 0)
            };
            // digits only
            b.PreviewTextInput += (s, e) =>
            {
                // A chunk of typed text is rejected whole if any character is not a digit.
                // Combined with MaxLength, the box holds at most 8 digits.
                foreach (char c in e.Text)
                    if (!char.IsDigit(c)) { e.Handled = true; break; }
            };
            // Pasting is cancelled entirely, so every character has to pass the typed-input filter
            // above.
            DataObject.AddPastingHandler(b, (s, e) => e.CancelCommand());
            b.GotFocus += (s, e) => b.BorderBrush = UiKit.ToBrush(UiKit.BRAND);
            b.LostFocus += (s, e) => b.BorderBrush = UiKit.ToBrush(UiKit.LINE);
            return b;
        }

        private static void Shake(FrameworkElement e)
        {
            var tr = new TranslateTransform();
            // Replaces any existing RenderTransform on the element.
            e.RenderTransform = tr;
            var d = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(380) };
            // Each pair is a pixel offset and a time in milliseconds. The swings shrink and end at
            // 0, so the card comes to rest where it started.
            foreach (var (v, ms) in new[] { (0.0, 0), (-10.0, 60), (10.0, 120), (-7.0, 180), (7.0, 240), (-3.0, 300), (0.0, 380) })
                d.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(v,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms))));
            tr.BeginAnimation(TranslateTransform.XProperty, d);
        }

        private static Border Card(FrameworkElement body)
        {
            return new Border
            {
                Background = UiKit.ToBrush(UiKit.SURF),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(28),
                Width = 400,
                Child = body,
                Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 8, Opacity = 0.28 }
            };
        }

        public static void Prompt(MainWindow a, Action onOk, Action onCancel)
        {
            var body = UiKit.Col();
            var shield = Graphics.Shield(UiKit.BRAND, 76); shield.HorizontalAlignment = HorizontalAlignment.Center;
            body.Children.Add(shield);
            var t = UiKit.Heading("Ixreto AI is locked", 21); t.TextAlignment = TextAlignment.Center; t.Margin = new Thickness(0, 12, 0, 4);
            body.Children.Add(t);
            var sub = UiKit.Paragraph("Enter your PIN to open your chats.", 14); sub.TextAlignment = TextAlignment.Center;
            body.Children.Add(sub);
            var box = PinBox();
            body.Children.Add(box);
            var err = UiKit.CreateText("", 13, UiKit.RED, 700, true); err.TextAlignment = TextAlignment.Center; err.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(err);
            var row = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // Set only after the handlers are built; they run after card is assigned below, so card! is not null
            // there.
            Border? card = null;

            // UnlockOverlay pairs with the LockOverlay call made when the card is shown and runs
            // before CloseOverlay. Cancelling leaves the failure count as it is.
            row.Children.Add(UiKit.Ghost("Back", "i-back", () => { a.UnlockOverlay(); a.CloseOverlay(); onCancel?.Invoke(); }));

            var go = UiKit.Primary("Unlock", "i-lock", () =>
            {
                if (DateTime.Now < waitUntil)
                {
                    // Math.Ceiling rounds the remaining time up, so 12.3 s left reads "13
                    // seconds". Pressing during a lockout neither counts as a failure nor extends
                    // the wait.
                    err.Text = "Too many tries. Wait " + Math.Ceiling((waitUntil - DateTime.Now).TotalSeconds) + " seconds.";
                    Shake(card!);
                    return;
                }
                if (Check(box.Password))
                {
                    fails = 0;
                    a.UnlockOverlay(); a.CloseOverlay();
                    onOk();
                }
                else
                {
                    fails++;
                    // Clears the box so the next attempt starts empty.
                    box.Password = "";
                    // Below the threshold, one failure shows "4 tries left" and four failures show
                    // "1 tries left".
                    if (fails >= 5)
                    {
                        // The lockout grows by 30 s for each failure past the fourth: the 5th miss
                        // gives 30 s, the 6th 60 s, the 7th 90 s. The count is not reset when a
                        // lockout expires, so every later miss lengthens it.
                        waitUntil = DateTime.Now.AddSeconds(30 * (fails - 4));
                        err.Text = "Wrong PIN. Try again in " + (30 * (fails - 4)) + " seconds.";
                    }
                    else err.Text = "Wrong PIN. " + (5 - fails) + " tries left.";
                    Shake(card!);
                }
            });
            Grid.SetColumn(go, 2);
            row.Children.Add(go);
            body.Children.Add(row);
            // Enter key
            box.KeyDown += (x, e) =>
            {
                // Repeats the Unlock button's logic step for step, so a change to one must be
                // mirrored in the other. Handled stops Enter from travelling further.
                if (e.Key == Key.Enter) { e.Handled = true;
                    if (DateTime.Now < waitUntil)
                    {
                        err.Text = "Too many tries. Wait " + Math.Ceiling((waitUntil - DateTime.Now).TotalSeconds) + " seconds.";
                        Shake(card!); return;
                    }
                    if (Check(box.Password)) { fails = 0; a.UnlockOverlay(); a.CloseOverlay(); onOk(); }
                    else
                    {
                        fails++; box.Password = "";
                        if (fails >= 5) { waitUntil = DateTime.Now.AddSeconds(30 * (fails - 4)); err.Text = "Wrong PIN. Try again in " + (30 * (fails - 4)) + " seconds."; }
                        else err.Text = "Wrong PIN. " + (5 - fails) + " tries left.";
                        Shake(card!);
                    }
                }
            };
            card = Card(body);
            a.ShowOverlay(card, false);
            a.LockOverlay();
            // Focus is deferred through the dispatcher at Input priority, so it runs after this
            // method returns and the overlay is in place.
            a.Dispatcher.BeginInvoke(new Action(() => box.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }

        public static void Create(MainWindow a, Action<bool> done)
        {
            var body = UiKit.Col();
            var t = UiKit.Heading("Set a PIN for Ixreto AI", 20);
            body.Children.Add(t);
            body.Children.Add(UiKit.WithMargin(UiKit.Paragraph("4 to 8 digits. You'll need it to open your chats. If you forget it, use “Clear chat history” to reset the lock.", 13.5), 0, 6, 0, 0));
            var b1 = PinBox();
            var b2 = PinBox(); b2.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(b1); body.Children.Add(b2);
            var err = UiKit.CreateText("", 13, UiKit.RED, 700, true);
            err.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(err);
            Border? card = null;

            var row = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // Cancel reports false and leaves any stored PIN untouched.
            row.Children.Add(UiKit.Ghost("Cancel", "i-x", () => { a.CloseOverlay(); done(false); }));
            Action savePin = () =>
            {
                // Only the minimum length is checked here, because PinBox already enforces digits
                // only and at most 8 characters.
                if (b1.Password.Length < 4) { err.Text = "Use at least 4 digits."; Shake(card!); return; }
                // Only the confirmation box is cleared, so the first entry can be kept and retyped
                // against.
                if (b1.Password != b2.Password) { err.Text = "The two PINs are not the same."; b2.Password = ""; Shake(card!); return; }
                SetPin(b1.Password);
                a.CloseOverlay();
                a.Toast("Ixreto AI is now locked with your PIN");
                done(true);
            };
            var save = UiKit.Primary("Save PIN", "i-check", savePin);
            Grid.SetColumn(save, 2);
            row.Children.Add(save);
            body.Children.Add(row);
            b1.KeyDown += (x, e) => { if (e.Key == Key.Enter) { e.Handled = true; b2.Focus(); } };
            // Enter in the first box moves to the confirmation box, and Enter there runs the same
            // save as the button.
            b2.KeyDown += (x, e) => { if (e.Key == Key.Enter) { e.Handled = true; savePin(); } };
            card = Card(body);
            a.ShowOverlay(card, false);
            a.LockOverlay();
            a.Dispatcher.BeginInvoke(new Action(() => b1.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }

        public static void Remove(MainWindow a, Action<bool> done)
        {
            // Deletion happens only in the success callback, after Prompt has verified the PIN.
            // Back leads to done(false).
            Prompt(a, () =>
            {
                // Save persists the removal, after which HasPin reads false.
                AppStore.Preferences.Remove("aiPin"); AppStore.Save();
                a.Toast("PIN lock removed");
                done(true);
            }, () => done(false));
        }

        /// <summary>
        /// Removes the PIN without asking for it. The failure count and lockout deadline are left
        /// unchanged.
        /// </summary>
        public static void Reset() { AppStore.Preferences.Remove("aiPin"); AppStore.Save(); }
    }
}
