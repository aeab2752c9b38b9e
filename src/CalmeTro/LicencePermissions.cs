/*
 * Decides whether a licence number, VID and country code may use the product, based on permission
 * data held as base64 text of an AES-encrypted XML document. The constructor derives the AES key
 * from the product name, wires two background workers and loads the saved file. UpdateFromInternet
 * downloads fresh data on a worker and, once it decrypts and parses, writes it over the saved
 * file. ProcessXML fills the expiry, created time, ranges and lists that IsAllowed and HasExpired
 * read. IsAllowed also starts a telemetry post at most once per calendar day, tracked by
 * LastTelemetrySend.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using System.Net;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;

using CalmeTro.Properties;
using Newtonsoft.Json;

// Licence checks
#pragma warning disable 219

namespace CalmeTro
{
    class LicencePermissions
    {
        /// <summary>
        /// Expires starts at construction time, so HasExpired reports true once the clock passes
        /// that moment unless ProcessXML has stored a later expiry.
        /// </summary>
        DateTime Expires;
        public DateTime Created;

        /// <summary>
        /// The VID and licence bounds start inverted in the constructor (min int.MaxValue, max 0),
        /// so no number passes a range check until ProcessXML stores real bounds.
        /// </summary>
        int minVID;
        int maxVID;
        int minLicence;
        int maxLicence;

        /// <summary>
        /// Salt for the PBKDF2 key derivation; changing it changes the key, and existing saved
        /// files and downloads then no longer decrypt.
        /// </summary>
        byte[] salt = ASCIIEncoding.ASCII.GetBytes("LocalEFTInterfaces");
        static int DerivedKeyLength = 32;

        /// <summary>
        /// ProcessXML appends to these lists without clearing them, so entries from the disk load
        /// and from each later successful download accumulate.
        /// </summary>
        List<int> permittedLicences;
        List<int> prohibitedLicences;
        List<string> permittedCountries;

        /// <summary>
        /// 32-byte AES-256 key derived once in the constructor; its first 16 bytes also serve as
        /// the IV for every decryption.
        /// </summary>
        byte[] key;

        string strTargetURL = "https://eft.licensing.example/localEFT/update.php?interface=" + Application.ProductName;
        string strTelemetryURL = "https://eft.licensing.example/localEFT/telemetry.php";
        BackgroundWorker updateWorker = new BackgroundWorker();
        BackgroundWorker TelemetryWorker = new BackgroundWorker();
        /// <summary>
        /// Stays at default(DateTime), year 1, until the first telemetry attempt completes, and
        /// IsAllowed treats that as never sent.
        /// </summary>
        DateTime LastTelemetrySend;

        public LicencePermissions()
        {
            Expires = DateTime.Now;
            minLicence = int.MaxValue;
            maxLicence = 0;
            minVID = int.MaxValue;
            maxVID = 0;

            permittedLicences = new List<int>();
            prohibitedLicences = new List<int>();
            permittedCountries = new List<string>();

            // 1024 PBKDF2 iterations over the product name; the product name must match the one
            // the data was encrypted with, or decryption fails.
            key = GenerateHashValue(Application.ProductName, salt, 1024);

            updateWorker.DoWork += new DoWorkEventHandler(updateWorker_DoWork);
            updateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(updateWorker_RunWorkerCompleted);
            TelemetryWorker.DoWork += new DoWorkEventHandler(TelemetryWorker_DoWork);
            TelemetryWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(TelemetryWorker_RunWorkerCompleted);

            // LoadFromDisk catches its own exceptions, so a missing or unreadable file leaves the
            // inverted defaults and empty lists in place, and IsAllowed then returns false.
            try
            {
                LoadFromDisk();
            }
            catch (Exception)
            {
                Trace.WriteLine("Couldn't open the permissions file, probably don't have one yet");
            }
        }

        void TelemetryWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The argument is the TelemetryArgs built by IsAllowed.
                TelemetryArgs arg = (TelemetryArgs)e.Argument;

                Dictionary<string, string> dict = new Dictionary<string, string>();
                dict.Add("licence", arg.nLicence.ToString());
                dict.Add("tillversion", arg.nVersion.ToString());
                dict.Add("country", arg.strCountry);
                dict.Add("interface", Application.ProductName);
                dict.Add("appversion", Application.ProductVersion);
                
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(strTelemetryURL);
                req.Method = "POST";

                // Builds form data by joining key=value& pairs; licence 42 and VID 7000 give
                // licence=42&tillversion=7000&country=...&interface=...&appversion=...&, trailing
                // ampersand included.
                string stringData = "";
                foreach (KeyValuePair<string, string> pair in dict)
                {
                    stringData += pair.Key + "=" + pair.Value + "&";
                }

                {
                    byte[] post = ASCIIEncoding.ASCII.GetBytes(stringData);
                    // ContentLength has to be set before GetRequestStream, and it is the byte
                    // count of the ASCII body.
                    req.ContentLength = post.Length;
                    req.ContentType = "application/x-www-form-urlencoded";
                    {
                        Stream stream = req.GetRequestStream();
                        stream.Write(post, 0, post.Length);

                        {
                            // GetResponse completes the post; the reply is read and then dropped.
                            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                            {
                                Stream respStream = resp.GetResponseStream();
                                {
                                    StreamReader reader = new StreamReader(respStream);

                                    // Removes a warning
#pragma warning disable 168
                                    string strXML = reader.ReadToEnd();
#pragma warning restore 168

                                    reader.Dispose();
                                    respStream.Dispose();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Result is true even when the post threw, so the completed handler stamps the send
            // time after every attempt and the next try waits for another day.
            e.Result = true;
        }

        void TelemetryWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if ((bool)e.Result)
            {
                LastTelemetrySend = DateTime.Now;
            }
        }

        public bool IsAllowed(int nLicence, int nVID, string countryCode)
        {
            // Starts telemetry when the last send fell on a different day of the year or never
            // happened; the busy check keeps a single post in flight.
            if (LastTelemetrySend.DayOfYear != DateTime.Now.DayOfYear || LastTelemetrySend.Year == 1)
            {
                if (!TelemetryWorker.IsBusy)
                {
                    TelemetryArgs arg = new TelemetryArgs();
                    arg.nLicence = nLicence;
                    arg.nVersion = nVID;
                    arg.strCountry = countryCode;
                    TelemetryWorker.RunWorkerAsync(arg);
                }
            }

            bool bValid = false;

            // A licence is granted by the MIN..MAX range or by the PERMITTED list, and a
            // PROHIBITED entry overrides both; with MIN 100 and MAX 200, licence 150 passes unless
            // prohibited, while 250 passes only if listed as permitted.
            if (nLicence >= minLicence && nLicence <= maxLicence)
            {
                bValid = true;
            }

            if (permittedLicences.Contains(nLicence))
            {
                bValid = true;
            }

            if (prohibitedLicences.Contains(nLicence))
            {
                bValid = false;
            }

            // The VID range is checked only after the licence passes, and a passing licence is
            // rejected when its VID lies outside MIN..MAX.
            if (bValid)
            {
                if (nVID >= minVID && nVID <= maxVID)
                {
                    bValid = true;
                }
                else
                {
                    // Nop, not for this VID
                    bValid = false;
                }
            }

            // For VIDs of 6813 and above the country list also applies: the entry *** admits any
            // country, otherwise countryCode must appear exactly as listed, case included.
            if (bValid && nVID >= 6813)
            {
                if (permittedCountries.Contains("***") || permittedCountries.Contains(countryCode))
                {
                    bValid = true;
                }
                else
                {
                    bValid = false;
                }
            }

            return bValid;
        }

        public bool HasExpired()
        {
            // Only an expiry strictly earlier than now counts as expired, and the comparison
            // includes the time of day; an expiry parsed from the XML sits at midnight at the
            // start of its day.
            if (Expires < DateTime.Now)
            {
                return true;
            }

            return false;
        }

        public void LoadFromDisk()
        {
            try
            {
                // The file sits in the application start-up folder and holds the same base64 text
                // that updateWorker_RunWorkerCompleted writes.
                StreamReader reader = new StreamReader(Application.StartupPath + "\\settings.eft");
                string strEncrypted = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();

                // The IV is the first 16 bytes of the key, matching how
                // updateWorker_RunWorkerCompleted decrypts the downloaded copy.
                byte[] IV = new byte[16];
                Array.Copy(key, IV, 16);
                string strUnencrypted = DecryptStringFromBytes_Aes(Convert.FromBase64String(strEncrypted), key, IV);

                ProcessXML(strUnencrypted);
            }
            catch (Exception)
            {

            }
        }

        public void UpdateFromInternet()
        {
            // A second call while a download is running is ignored rather than queued.
            if (!updateWorker.IsBusy)
            {
                updateWorker.RunWorkerAsync();
            }
        }

        private void updateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string strXML = "";

            try
            {
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(strTargetURL);
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                Stream respStream = resp.GetResponseStream();
                StreamReader reader = new StreamReader(respStream);

                strXML = reader.ReadToEnd();

                // Completed

                reader.Close();
                reader.Dispose();
                respStream.Dispose();
                resp.Close();
            }
            catch (Exception)
            {

            }

            // On any network failure Result is an empty string, which decodes to an empty byte
            // array; DecryptStringFromBytes_Aes rejects that, so nothing is saved.
            e.Result = strXML;
        }

        void updateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            byte[] IV = new byte[16];
            Array.Copy(key, IV, 16);

            bool bResult = false;

            try
            {
                byte[] decodedBytes = Convert.FromBase64String((string)e.Result);
                string strUnencrypted = DecryptStringFromBytes_Aes(decodedBytes, key, IV);
                // ProcessXML stores fields as it parses, so a document that fails partway still
                // leaves in force the values read before the failure.
                bResult = ProcessXML(strUnencrypted);
            }
            catch (Exception)
            {

            }

            // Only data that decrypted and parsed is saved, and it is written as the downloaded
            // base64 text so LoadFromDisk can decrypt it on the next start.
            if (bResult)
            {
                try
                {
                    StreamWriter writer = new StreamWriter(Application.StartupPath + "\\settings.eft");
                    writer.Write(e.Result);
                    writer.Flush();
                    writer.Close();
                    writer.Dispose();
                }
                catch (Exception)
                {

                }
            }
        }

        private bool ProcessXML(string data)
        {
            // Try parsing data
            try
            {
                // Expected layout: a DATA root with INTERFACENAME, EXPIRY, CREATED, VID and
                // LICENCE each holding MAX and MIN, an EXCEPTIONS block of PERMITTED and
                // PROHIBITED items, and COUNTRIES of COUNTRY items; any missing element throws a
                // NullReferenceException, which the catch turns into false.
                XElement element = XDocument.Parse(data).Element("DATA");

                // Check the interface name
                XElement interfaceName = element.Element("INTERFACENAME");
                // Data issued for another product name is rejected before any field changes.
                if (interfaceName.Value != Application.ProductName)
                {
                    throw new Exception("Interface name does not match");
                }

                string expiryDay = element.Element("EXPIRY").Value;
                string[] expirySplit = expiryDay.Split('/');
                // Dates are month/day/year: the third part is the year, the first the month and
                // the second the day, and the time is midnight.
                Expires = new DateTime(int.Parse(expirySplit[2]), int.Parse(expirySplit[0]), int.Parse(expirySplit[1]));

                Random r = new Random();
                // Random.Next excludes its upper bound, so the hour is 0 to 22 and the minute 0 to
                // 58; only the day comes from the data.
                int nHour = r.Next(0, 23);
                int nMinute = r.Next(0, 59);

                // Set the created date with a random time
                string createdDay = element.Element("CREATED").Value;
                string[] createdSplit = createdDay.Split('/');
                Created = new DateTime(int.Parse(createdSplit[2]), int.Parse(createdSplit[0]), int.Parse(createdSplit[1]), nHour, nMinute, 0);

                // Check VIDs
                XElement vidElement = element.Element("VID");
                maxVID = int.Parse(vidElement.Element("MAX").Value);
                minVID = int.Parse(vidElement.Element("MIN").Value);

                // Check Licence
                XElement licenceElement = element.Element("LICENCE");
                maxLicence = int.Parse(licenceElement.Element("MAX").Value);
                minLicence = int.Parse(licenceElement.Element("MIN").Value);

                // EXCEPTIONS must be present, even if empty, or the loop below throws after the
                // ranges have already been stored.
                XElement licenceExceptions = licenceElement.Element("EXCEPTIONS");

                // Add expections
                foreach (XElement item in licenceExceptions.Elements("PERMITTED"))
                {
                    permittedLicences.Add(int.Parse(item.Value));
                }

                foreach (XElement item in licenceExceptions.Elements("PROHIBITED"))
                {
                    prohibitedLicences.Add(int.Parse(item.Value));
                }

                permittedLicences.Add(-1); // Last local retrieve

                // Check Countries
                XElement countriesElement = element.Element("COUNTRIES");

                // A document without COUNTRY entries adds nothing, so every VID of 6813 or more is
                // rejected unless an earlier load added countries.
                foreach (XElement item in countriesElement.Elements("COUNTRY"))
                {
                    permittedCountries.Add(item.Value);
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Derives DerivedKeyLength bytes with PBKDF2 (Rfc2898DeriveBytes), using the ASCII bytes
        /// of password as the secret and salt as the salt; a null or empty password becomes an
        /// empty byte array.
        /// </summary>
        static byte[] GenerateHashValue(String password, byte[] salt, int iterationCount)
        {
            byte[] derivedKey = new byte[0];

            byte[] saltBytes = ASCIIEncoding.ASCII.GetBytes(string.IsNullOrEmpty(password) ? string.Empty : password);

            {
                Rfc2898DeriveBytes rfcDeriveBytes = new Rfc2898DeriveBytes(saltBytes, salt, iterationCount);

                derivedKey = rfcDeriveBytes.GetBytes(DerivedKeyLength);
            }

            return derivedKey;
        }

        /// <summary>
        /// Encrypts with the provider's default mode and padding, which in .NET are CBC and PKCS7,
        /// so its output is the inverse of DecryptStringFromBytes_Aes for the same key and IV; null
        /// or empty inputs throw.
        /// </summary>
        static byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
        {
            // Check arguments.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("IV");
            byte[] encrypted;

            using (AesCryptoServiceProvider Aes = new AesCryptoServiceProvider())
            {
                Aes.Key = Key;
                Aes.IV = IV;

                ICryptoTransform encryptor = Aes.CreateEncryptor(Aes.Key, Aes.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }

                        // ToArray runs after the writer is disposed, because disposing it closes
                        // the CryptoStream, which writes the final padded block into msEncrypt.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        /// <summary>
        /// Returns the decrypted text; a wrong key or IV, or truncated input, usually fails the
        /// PKCS7 padding check with a CryptographicException, which both callers catch.
        /// </summary>
        static string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            // Check arguments.
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("IV");

            // Declare the string used to hold
            // the decrypted text.
            string plaintext = null;

            using (AesCryptoServiceProvider Aes = new AesCryptoServiceProvider())
            {
                Aes.Key = Key;
                Aes.IV = IV;
                Aes.Padding = PaddingMode.PKCS7;
                Aes.Mode = CipherMode.CBC;
                Aes.KeySize = 256;

                // The key and IV are passed directly to CreateDecryptor, so the decryptor uses
                // them as given.
                ICryptoTransform decryptor = Aes.CreateDecryptor(Key, IV);

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // StreamReader detects the encoding from a byte order mark and
                            // otherwise reads UTF-8.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plaintext;
        }
    }

    /// <summary>
    /// Carries the values from IsAllowed into the telemetry worker, whose argument slot holds a
    /// single object.
    /// </summary>
    class TelemetryArgs
    {
        public int nLicence { get; set; }
        public int nVersion { get; set; }
        public string strCountry { get; set; }
    }
}
