/*
 * Checks a license key against a remote HTTP endpoint and keeps an approved key in a file under
 * the user's application data folder. ShowLicenseDialog runs the flow: it first tries the saved
 * key without asking, then prompts up to three times through a modal WPF input box, passing each
 * entry to Validate. Validate posts the key, a machine identifier and the product id as JSON, and
 * on approval sets the shared validated flag and saves the key. File errors in LoadSavedKey and
 * SaveKey are swallowed, so an unreadable file looks the same as having no saved key.
 */
#region Using declarations
using System;
using System.IO;
using System.Windows;
#endregion

namespace NinjaTrader.Gui.NinjaScript.EvtaZoInternal
{
    public static class LicenseValidatorHFT
    {
        private static readonly string ServerUrl = "https://license-server.example";
        private static readonly string ProductId = "HFT_Dashboard";
        /// <summary>
        /// Resolved once per process from the roaming application data folder; SaveKey creates the
        /// folder when it is needed.
        /// </summary>
        private static readonly string KeyFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvtaZoDashboard", "license_hft.key");

        /// <summary>
        /// Set only by a successful Validate and never reset here, so once true it stays true for
        /// the rest of the process.
        /// </summary>
        private static bool _isValidated = false;
        public static bool IsValidated { get { return _isValidated; } }

        public static string LoadSavedKey()
        {
            // Gives "" rather than null when the file is missing or unreadable, so callers test
            // with IsNullOrEmpty; Trim drops any trailing newline.
            try { if (File.Exists(KeyFilePath)) return File.ReadAllText(KeyFilePath).Trim(); }
            catch { }
            return "";
        }

        public static void SaveKey(string key)
        {
            // CreateDirectory does nothing if the folder already exists; a failed write is
            // ignored, so validation still reports success.
            try { Directory.CreateDirectory(Path.GetDirectoryName(KeyFilePath)); File.WriteAllText(KeyFilePath, key); }
            catch { }
        }

        public static string GetMachineId()
        {
            // Joins the host and user names, for example "HOST_user".
            return Environment.MachineName + "_" + Environment.UserName;
        }

        public static bool Validate(string licenseKey, out string message)
        {
            message = "";
            try
            {
                // Any exception, including connection failures and the WebException thrown for an
                // error status code, is caught below and turned into a message with a false
                // result.
                using (var wc = new System.Net.WebClient())
                {
                    wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                    string json = "{\"license_key\":\"" + licenseKey + "\",\"machine_id\":\"" + GetMachineId() + "\",\"product_id\":\"" + ProductId + "\"}";
                    string response = wc.UploadString(ServerUrl + "/api/validate", json);
                    // Approval is recognized by finding the quoted word approved anywhere in the
                    // body; the JSON is not parsed.
                    if (response.Contains("\"approved\""))
                    {
                        _isValidated = true; SaveKey(licenseKey);
                        message = "License validated successfully!";
                        return true;
                    }
                    int ri = response.IndexOf("\"reason\":\"");
                    // The offset 10 is the length of "reason":" so s points just past the opening
                    // quote; for {"reason":"expired"}, ri is 1, s is 11, and the text up to the
                    // next quote is expired.
                    if (ri >= 0) { int s = ri + 10; int e = response.IndexOf("\"", s); message = response.Substring(s, e - s); }
                    else message = "License validation failed.";
                    return false;
                }
            }
            catch (Exception ex) { message = "Could not connect to license server: " + ex.Message; return false; }
        }

        public static bool ShowLicenseDialog()
        {
            string saved = LoadSavedKey();
            string msg;
            // A saved key that fails validation is still offered as the prefilled text in the
            // prompt.
            if (!string.IsNullOrEmpty(saved) && Validate(saved, out msg)) return true;

            // After the third rejected key the method returns false, even if the user answered
            // Yes.
            for (int attempts = 0; attempts < 3; attempts++)
            {
                string key = ShowInputDialog("EVTAZO Dashboard HFT - License", "Enter your license key:", saved);
                // Cancel, Escape or closing the window gives null, and an empty entry also ends
                // the flow with false.
                if (string.IsNullOrEmpty(key)) return false;
                string message;
                if (Validate(key.Trim(), out message))
                {
                    MessageBox.Show("License activated!", "EVTAZO Dashboard HFT", MessageBoxButton.OK, MessageBoxImage.Information); return true;
                }
                if (MessageBox.Show(message + "\n\nTry again?", "License Error", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) return false;
            }
            return false;
        }

        private static string ShowInputDialog(string title, string prompt, string defaultValue)
        {
            Window dialog = new Window { Title = title, Width = 420, Height = 180, WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize };
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(15) };
            var label = new System.Windows.Controls.Label { Content = prompt, FontSize = 13 };
            var textBox = new System.Windows.Controls.TextBox { Text = defaultValue, FontSize = 14, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Margin = new System.Windows.Thickness(0, 5, 0, 10), Padding = new System.Windows.Thickness(5) };
            var btnPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var okBtn = new System.Windows.Controls.Button { Content = "Activate", Width = 90, Height = 30, IsDefault = true, Margin = new System.Windows.Thickness(0, 0, 8, 0) };
            var cancelBtn = new System.Windows.Controls.Button { Content = "Cancel", Width = 90, Height = 30, IsCancel = true };
            string result = null;
            // Only Activate sets result, so every other way of closing the window returns null.
            okBtn.Click += (s, e) => { result = textBox.Text; dialog.Close(); };
            cancelBtn.Click += (s, e) => { dialog.Close(); };
            btnPanel.Children.Add(okBtn); btnPanel.Children.Add(cancelBtn);
            panel.Children.Add(label); panel.Children.Add(textBox); panel.Children.Add(btnPanel);
            // ShowDialog blocks until the window closes, so result is read only after a handler
            // has run.
            dialog.Content = panel; dialog.ShowDialog();
            return result;
        }
    }
}
