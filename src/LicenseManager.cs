/*
 * Activates, stores and rechecks a product license supplied as JSON holding a data section and a
 * signature. On import the JSON is parsed, rejected if it expires before the application release
 * date, confirmed by the user in a dialog, then posted to the remote activation endpoint. Only an
 * "OK" reply causes the raw JSON to be encrypted with DPAPI for the current Windows user and
 * written under local application data. Later, CheckLicenseFile decrypts that file into the shared
 * static _license, which VerifyLicenseActivation reads to build its query to the verification
 * endpoint. Both requests carry the hashed identifier from UserIdGenerator.
 */
using Newtonsoft.Json;
using RemoteSysManager.Windows;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;

public class LicenseManager
{
    // Public parameters
    public static readonly string userId = UserIdGenerator.GenerateUserId();

    // Local license file
    private static readonly string _encryptedLicensePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteSysManager", "data.lic");
    /// <summary>
    /// Set by CheckLicenseFile: the decrypted license when reading succeeds, null when decryption
    /// or parsing throws; VerifyLicenseActivation reads it.
    /// </summary>
    private static LicenseManager.License _license;

    // API
    private static readonly HttpClient _httpClient = new HttpClient();
    internal static readonly string _licenseCheckUrl = "https://licensing.service.example/";

    // Import and save the local license file
    public static async Task<bool> ImportAndEncryptLicense(string licenseData, DateTime applicationReleaseDate)
    {
        // ActivateLicense shows its own message boxes on each failure path and returns true only
        // when the activation endpoint answers "OK".
        bool flag = await ActivateLicense(licenseData, applicationReleaseDate);
        if (flag)
        {
            // Stores the JSON text exactly as supplied, so what CheckLicenseFile later decrypts is
            // the same content that was activated.
            SaveEncryptedData(licenseData);
            flag = true;
        }
        return flag;
    }

    // Check the local license file
    public static async Task<bool> CheckLicenseFile(bool messageBox, DateTime applicationReleaseDate)
    {
        if (File.Exists(_encryptedLicensePath))
        {
            try
            {
                byte[] encryptedData = File.ReadAllBytes(_encryptedLicensePath);
                // CurrentUser scope means only the same Windows user profile can decrypt the file;
                // for any other account Unprotect throws and the catch turns that into false.
                byte[] data = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                LicenseManager.License license = JsonConvert.DeserializeObject<LicenseManager.License>(Encoding.UTF8.GetString(data));
                // Assigned before the expiry test, so a license too old for this release is still
                // available to VerifyLicenseActivation.
                _license = license;

                if (messageBox == true)
                {
                    var message = new CustomMessageBox(false, 300, 500,
                        "License Information",
                        "LICENSE ID:\n" + license.data.licenseId,
                        "USER ID:\n" + userId,
                        "EMAIL:\n" + license.data.email,
                        "EXPIRATION:\n" + license.data.expiration
                    );
                    message.Show();
                }

                // Strict comparison: an expiration equal to the release date fails here, while
                // ActivateLicense accepts equality because it uses >=. A date that cannot be
                // parsed throws and ends in the catch below, returning false without a message.
                if (DateTime.Parse(license.data.expiration) <= applicationReleaseDate)
                {
                    MessageBox.Show("Your license is not valid for this version, you should buy a new one.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Any failure, such as a missing data object, bad JSON or an undecryptable file,
                // clears the shared license.
                _license = null;
                return false;
            }
        }
        else
        {
            if (messageBox == true)
            {
                MessageBox.Show("Unlicensed version.", "License Data", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }
    }

    // Check if the license is valid
    public static async Task<bool> VerifyLicenseActivation()
    {
        // Precondition: _license must already be set, because the query is built from it before
        // the try block begins.
        var builder = new UriBuilder(_licenseCheckUrl + "verification");
        var query = HttpUtility.ParseQueryString(builder.Query);
        query["user_id"] = userId;
        query["license_id"] = _license.data.licenseId;
        query["expiration"] = _license.data.expiration;
        query["email"] = _license.data.email;
        // The collection returned by ParseQueryString URL-encodes its values when converted to a
        // string, so emails and dates are escaped safely.
        builder.Query = query.ToString();
        string url = builder.ToString();

        try
        {
            HttpResponseMessage response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                string responseContent = await response.Content.ReadAsStringAsync();
                LicenseManager.LicenseInfo activationInfo = JsonConvert.DeserializeObject<LicenseManager.LicenseInfo>(responseContent);
                // Only the exact message "Valid" counts as a positive answer; a null or unparsable
                // body falls into the invalid branch.
                if (activationInfo?.message == "Valid")
                {
                    return true;
                }
                else
                {
                    MessageBox.Show("Invalid license.", "License Verification", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    // Revoked or transferred licenses also lose their local file, so the next
                    // CheckLicenseFile reports an unlicensed version; other negative messages keep
                    // the file.
                    if (activationInfo?.message == "Revoked" || activationInfo?.message == "Transferred")
                    {
                        File.Delete(_encryptedLicensePath);
                    }
                    return false;
                }
            }
            else
            {
                // A non-success status, a timeout or a network error all return true, so
                // verification fails only on an explicit negative reply from the server.
                return true;
            }
        }
        catch (TaskCanceledException)
        {
            return true;
        }
        catch (HttpRequestException)
        {
            return true;
        }
    }

    #region Private methods

    // Verify the license
    private static async Task<bool> ActivateLicense(string licenseJson, DateTime applicationReleaseDate)
    {
        // The catch collects JSON errors, date parse errors, a missing data object and the
        // ArgumentException from IsLicenseValidAsync for a blank license ID, all ending in one
        // generic error box and false.
        try
        {
            LicenseManager.License license = JsonConvert.DeserializeObject<LicenseManager.License>(licenseJson);
            if (license == null)
            {
                MessageBox.Show("Invalid license data.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            else
            {
                // An expiration equal to the release date is accepted here.
                if (DateTime.Parse(license.data.expiration) >= applicationReleaseDate)
                {
                    var message = new LicenseImport(license.data);
                    message.ShowDialog();
                    bool? messageResult = message.DialogResult;
                    // A null DialogResult, for example when the window is closed, counts as a
                    // refusal and falls through to false without any message.
                    if (messageResult.GetValueOrDefault())
                    {
                        string licenseVerificationResult = await IsLicenseValidAsync(license);
                        // "Already activated" and "Error" both break out and reach the final
                        // return false.
                        switch (licenseVerificationResult)
                        {
                            case "OK":
                                return true;
                            case "Already activated":
                                MessageBox.Show("The license has been already activated.", "License Activation", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                break;
                            default:
                                MessageBox.Show("The license has failed the verification process.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                break;
                        }
                    }
                }
                else
                {
                    MessageBox.Show("The license has expired.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }

            }
        }
        catch (Exception)
        {
            MessageBox.Show("An error occurred while verifying the license", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        return false;
    }

    // Check if the license is valid
    public static async Task<string> IsLicenseValidAsync(LicenseManager.License license)
    {
        // Validated before any request is sent.
        if (string.IsNullOrWhiteSpace(license.data.licenseId))
        {
            throw new ArgumentException("License ID cannot be null or whitespace.", "licenseId");
        }

        // The anonymous type's snake_case property names become the JSON keys that the activation
        // endpoint reads.
        var requestData = new
        {
            license_id = license.data.licenseId,
            expiration = license.data.expiration,
            email = license.data.email,
            signature = license.signature,
            user_id = userId
        };

        string jsonRequest = JsonConvert.SerializeObject(requestData);
        var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

        try
        {
            // This method touches no UI, so resuming on a pool thread is harmless; the await in
            // ActivateLicense resumes on its own captured context before showing message boxes.
            using (var response = await _httpClient.PostAsync(_licenseCheckUrl + "activation", content).ConfigureAwait(false))
            {
                if (response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    LicenseManager.LicenseInfo licenseInfo = JsonConvert.DeserializeObject<LicenseManager.LicenseInfo>(responseContent);
                    // A success status alone is not enough; the body's message must also be "OK".
                    if (licenseInfo?.message == "OK")
                    {
                        return "OK";
                    }
                    else
                    {
                        return "Error";
                    }
                }
                else
                {
                    // On an error status only the error text "Already activated" is told apart;
                    // every other failure falls through to "Error".
                    string responseContent2 = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    LicenseManager.LicenseInfo licenseInfo = JsonConvert.DeserializeObject<LicenseManager.LicenseInfo>(responseContent2);
                    if (licenseInfo?.error == "Already activated")
                    {
                        return "Already activated";
                    }
                }
            }
        }
        catch (HttpRequestException e)
        {
            Console.WriteLine("An error occurred: " + e.Message);
        }

        return "Error";
    }


    // Save the encrypted license file
    private static void SaveEncryptedData(string data)
    {
        byte[] dataBytes = Encoding.UTF8.GetBytes(data);
        // Same CurrentUser scope as the Unprotect call in CheckLicenseFile; the two must match for
        // the file to be read back.
        byte[] encryptedData = ProtectedData.Protect(dataBytes, null, DataProtectionScope.CurrentUser);
        if (!Directory.Exists(Path.GetDirectoryName(_encryptedLicensePath)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_encryptedLicensePath));
        }
        // Overwrites any license file already present.
        File.WriteAllBytes(_encryptedLicensePath, encryptedData);


        // Shown only after the write completes, so an IO exception above leaves the user without a
        // success message.
        MessageBox.Show("License activated.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    #endregion
    #region Clases

    // Clases para deserializar el JSON
    public class LicenseInfo
    {
        /// <summary>
        /// Carries "Valid", "Revoked" or "Transferred" from verification and "OK" from activation.
        /// </summary>
        public string message { get; set; }
        /// <summary>
        /// Read only when the activation endpoint returns an error status.
        /// </summary>
        public string error { get; set; }
        public string expiration { get; set; }
        public int activation_remaining { get; set; }
    }

    /// <summary>
    /// Shape of the imported JSON; the signature is passed unchanged to the activation endpoint.
    /// </summary>
    public class License
    {
        public LicenseManager.LicenseData data { get; set; }
        public string signature { get; set; }
    }

    public class LicenseData
    {
        public string licenseId { get; set; }
        public string email { get; set; }
        /// <summary>
        /// Kept as text: it is parsed with DateTime.Parse at each check and sent to the server
        /// verbatim.
        /// </summary>
        public string expiration { get; set; }
    }

    #endregion
}
