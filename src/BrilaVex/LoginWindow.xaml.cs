/*
 * Shows a sign-in dialog that posts the email and password as JSON to the accounts login endpoint.
 * On success it exposes the returned token through AuthToken and closes with DialogResult true.
 * When the stay-logged-in box is ticked, the token is saved with a UTC timestamp to a JSON file
 * under local application data; otherwise any saved file is deleted. TryGetStoredToken reads that
 * file back so callers can skip the dialog, and ClearStoredToken removes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Navigation;
using System.Reflection;
namespace BrilaVex
{
    public partial class LoginWindow : Window
    {
        private static readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// The login handler and both static helpers use this same path, so the file written at
        /// login is the one they read and delete.
        /// </summary>
        private static readonly string AuthFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalteZo", "auth.json");
        /// <summary>
        /// Lifetime of a saved token, measured from SavedAt.
        /// </summary>
        private static readonly TimeSpan StayLoggedInDuration = TimeSpan.FromDays(7);

        /// <summary>
        /// Shape written to and read from the auth file; its property names become the JSON keys.
        /// </summary>
        private class AuthData
        {
            public string? Token { get; set; }
            public bool StayLoggedIn { get; set; }
            public DateTime SavedAt { get; set; }
        }

        public string? AuthToken { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
                VersionTextBlock.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
        }

        public static string? TryGetStoredToken()
        {
            try
            {
                if (!File.Exists(AuthFilePath))
                    return null;

                var json = File.ReadAllText(AuthFilePath);
                var data = JsonSerializer.Deserialize<AuthData>(json);
                if (data == null || string.IsNullOrEmpty(data.Token))
                    return null;

                if (!data.StayLoggedIn)
                    return null;

                // SavedAt is UTC and is compared with UtcNow, so a token saved eight days ago
                // gives null and one saved six days ago is returned.
                if (DateTime.UtcNow - data.SavedAt > StayLoggedInDuration)
                    return null;

                return data.Token;
            }
            catch
            {
                // Any read or parse failure, such as malformed JSON, counts as having no stored
                // token.
                return null;
            }
        }

        public static void ClearStoredToken()
        {
            // Deletion errors are ignored, so this call never throws.
            try
            {
                if (File.Exists(AuthFilePath))
                    File.Delete(AuthFilePath);
            }
            catch { }
        }

        private void SignUpHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute makes the OS open the link in the default browser; marking the event
            // handled stops the hyperlink's own navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorTextBlock.Text = string.Empty;
            // The button stays disabled while the request runs, and each early return and the
            // catch re-enable it, so one click sends at most one request.
            LoginButton.IsEnabled = false;

            // The email is trimmed, but the password is sent exactly as typed.
            var email = EmailTextBox.Text.Trim();
            var password = PasswordBox.Password;

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                ErrorTextBlock.Text = "Please enter your email and password.";
                LoginButton.IsEnabled = true;
                return;
            }

            try
            {
                var body = JsonSerializer.Serialize(new { email, password });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                var response = await _http.PostAsync("https://accounts.app.example/user/login/", content);
                var json = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    var errorText = "Login failed.";
                    try
                    {
                        using var errorDoc = JsonDocument.Parse(json);
                        // Uses the first message in a non_field_errors array if there is one; any
                        // other body, including non-JSON, keeps the generic text.
                        if (errorDoc.RootElement.TryGetProperty("non_field_errors", out var errors)
                            && errors.ValueKind == JsonValueKind.Array
                            && errors.GetArrayLength() > 0)
                        {
                            errorText = errors[0].GetString() ?? errorText;
                        }
                    }
                    catch { }

                    ErrorTextBlock.Text = errorText;
                    LoginButton.IsEnabled = true;
                    return;
                }

                using var doc = JsonDocument.Parse(json);
                // A successful response must carry the token under "key".
                if (!doc.RootElement.TryGetProperty("key", out var tokenElement))
                {
                    ErrorTextBlock.Text = "Unexpected response from server.";
                    LoginButton.IsEnabled = true;
                    return;
                }

                AuthToken = tokenElement.GetString();

                if (StayLoggedInCheckBox.IsChecked == true)
                {
                    var authData = new AuthData
                    {
                        Token = AuthToken,
                        StayLoggedIn = true,
                        SavedAt = DateTime.UtcNow
                    };
                    // Creates the folder on the first save; this does nothing if the folder
                    // already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(AuthFilePath)!);
                    File.WriteAllText(AuthFilePath, JsonSerializer.Serialize(authData));
                }
                else
                {
                    // Removing an earlier saved token makes TryGetStoredToken return null
                    // afterwards.
                    ClearStoredToken();
                }

                // Signals success to a ShowDialog caller, which can then read AuthToken.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Network, JSON and file-write errors all end here, and the exception message is
                // shown.
                ErrorTextBlock.Text = "Error: " + ex.Message;
                LoginButton.IsEnabled = true;
            }
        }
    }
}
