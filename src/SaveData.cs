/*
 * Holds the application settings and stores them as JSON in conf.txt, inside the folder path
 * returned by App.CreateFolder. Id, Password and CryptPass are not data members. SaveSaveData
 * encrypts them into EString, String and CString before writing, and OpenSaveData decrypts them
 * after reading. Both directions use Rijndael with a key and IV derived by PBKDF2 from one fixed
 * passphrase and salt, so equal input always gives equal ciphertext. Loading returns defaults on
 * any error and fills in members that the file left null.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using JaneStyleSync2ch.Properties;
using System.Runtime.Serialization;

namespace JaneStyleSync2ch
{
    [DataContract]
    class SaveData
    {
        /// <summary>
        /// Passphrase for the three credential fields. If it changes, earlier ciphertext fails to
        /// decrypt, and OpenSaveData then returns a fresh default instance.
        /// </summary>
        private const string PASS = "Pa03SfFW0ajKe02z3Ojawe";
        public string Id { get; set; }
        public string Password { get; set; }

        [DataMember]
        public string JaneStyleExePath { get; set; }

        [DataMember]
        public bool FetchDat { get; set; }

        /// <summary>
        /// Nullable because DataContractJsonSerializer does not run the constructor, so a member
        /// absent from the file stays null. OpenSaveData then replaces null with true.
        /// </summary>
        [DataMember]
        public bool? FetchMachi { get; set; }

        [DataMember]
        public bool? FetchShitaraba { get; set; }

        [DataMember]
        public bool UseCrypt { get; set; }

        [DataMember]
        public int CryptLevelIndex { get; set; }

        [DataMember]
        public bool KumaDisabled { get; set; }

        public string CryptPass { get; set; }

        [DataMember]
        public bool SyncPosts { get; set; }

        [DataMember]
        public bool AddFavToTab { get; set; }

        [DataMember]
        public string String { get; set; }
        [DataMember]
        public string EString { get; set; }
        [DataMember]
        public string CString { get; set; }

        [DataMember]
        public string ClientId { get; set; }

        [DataMember(Name = "sync_number")]
        public string SyncNumber { get; set; }

        [DataMember]
        public string TabStruct { get; set; }
        [DataMember]
        public string FavStruct { get; set; }

        /// <summary>
        /// Defaults for a new instance, which is also what OpenSaveData returns when loading fails.
        /// </summary>
        public SaveData()
        {
            SyncNumber = "0";
            UseCrypt = false;
            KumaDisabled = false;
            Password = "";
            CryptPass = "";
            SyncPosts = false;
            FetchDat = true;
            FetchMachi = true;
            FetchShitaraba = true;
            FavStruct = "default";
            TabStruct = "default";

        }

        public static void SaveSaveData(SaveData data)
        {
            // The ciphertext members are refreshed from the plain properties just before
            // serializing. A null source is stored as an empty string.
            data.EString = EncryptString(data.Id, PASS);
            data.String = EncryptString(data.Password, PASS);
            data.CString = EncryptString(data.CryptPass, PASS);
            var serializer = new DataContractJsonSerializer(typeof(SaveData));
            string file = App.CreateFolder() + "\\conf.txt";
            try
            {
                FileInfo info = new FileInfo(file);
                // An existing file is truncated and fully overwritten, and a missing one is
                // created. Any failure is swallowed and the method returns normally.
                using (var stream = info != null && info.Exists ? info.Open(FileMode.Truncate, FileAccess.Write) : info.Create())
                {
                    serializer.WriteObject(stream, data);
                }
            }
            catch (Exception)
            {
            }
        }

        public static SaveData OpenSaveData()
        {

            var serializer = new DataContractJsonSerializer(typeof(SaveData));
            string file = App.CreateFolder() + "\\conf.txt";
            try
            {
                FileInfo info = new FileInfo(file);
                // A missing file is created empty. Reading an empty stream throws, which lands in
                // the catch and yields defaults.
                using (var stream = info != null && info.Exists ? info.OpenRead() : info.Create())
                {
                    var data = (SaveData)serializer.ReadObject(stream);
                    if (data.FetchShitaraba == null)
                    {
                        data.FetchShitaraba = true;
                    }
                    if (data.FetchMachi == null)
                    {
                        data.FetchMachi = true;
                    }
                    if (data.TabStruct == null)
                    {
                        data.TabStruct = "default";
                    }
                    if (data.FavStruct == null)
                    {
                        data.FavStruct = "default";
                    }
                    // EString holds Id and String holds Password. A member missing from the file
                    // is null, and DecryptString turns it into an empty string.
                    data.Id = DecryptString(data.EString, PASS);
                    data.Password = DecryptString(data.String, PASS);
                    data.CryptPass = DecryptString(data.CString, PASS);
                    return data;
                }
            }
            catch (Exception)
            {
            }
            return new SaveData();
        }

        public static string EncryptString(string sourceString, string password)
        {
            if (sourceString == null)
            {
                return "";
            }
            // Uses the RijndaelManaged default sizes, a 256-bit key and a 128-bit block, so 32 key
            // bytes and 16 IV bytes are derived.
            var rijndael = new RijndaelManaged();
            byte[] key, iv;
            GenerateKeyFromPassword(password, rijndael.KeySize, out key, rijndael.BlockSize, out iv);
            rijndael.Key = key;
            rijndael.IV = iv;

            byte[] strBytes = System.Text.Encoding.UTF8.GetBytes(sourceString);
            ICryptoTransform encryptor = rijndael.CreateEncryptor();
            // TransformFinalBlock pads the UTF-8 bytes to the next multiple of 16. For example, 5
            // bytes become 16 bytes of ciphertext, which Base64 encodes to 24 characters.
            byte[] encBytes = encryptor.TransformFinalBlock(strBytes, 0, strBytes.Length);
            encryptor.Dispose();
            return System.Convert.ToBase64String(encBytes);
        }

        public static string DecryptString(string sourceString, string password)
        {
            if (sourceString == null)
            {
                return "";
            }
            var rijndael = new RijndaelManaged();
            byte[] key, iv;
            GenerateKeyFromPassword(password, rijndael.KeySize, out key, rijndael.BlockSize, out iv);
            rijndael.Key = key;
            rijndael.IV = iv;

            // Expects Base64 text made by EncryptString with the same passphrase. Malformed text
            // or a different key throws, and OpenSaveData catches that.
            byte[] strBytes = System.Convert.FromBase64String(sourceString);
            ICryptoTransform decryptor = rijndael.CreateDecryptor();
            byte[] decBytes = decryptor.TransformFinalBlock(strBytes, 0, strBytes.Length);
            decryptor.Dispose();
            return System.Text.Encoding.UTF8.GetString(decBytes);
        }

        private static void GenerateKeyFromPassword(string password, int keySize, out byte[] key, int blockSize, out byte[] iv)
        {
            const string SALT = "Wa0j9a3afwe234MEFwe0a3afwJ88";
            byte[] salt = System.Text.Encoding.UTF8.GetBytes(SALT);
            var rfc2898 = new Rfc2898DeriveBytes(password, salt);
            rfc2898.IterationCount = 1000;
            // Key and IV are taken in turn from one PBKDF2 stream with 1000 iterations: first
            // keySize/8 bytes for the key, then blockSize/8 bytes for the IV. Both are therefore
            // fixed for a given passphrase.
            key = rfc2898.GetBytes(keySize / 8);
            iv = rfc2898.GetBytes(blockSize / 8);
        }
    }
}
