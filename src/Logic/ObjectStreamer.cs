/*
 * Turns objects into encrypted strings and back. ObjectToString serializes with XmlSerializer,
 * encrypts the XML with Rijndael and returns base64, and StringToObject undoes those steps in
 * reverse order. Both directions read the static EncKey and IV, so strings only round-trip while
 * those fields hold the values used at encryption time.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography;

namespace Business.Logic
{
    public class ObjectStreamer    
    {
        /// <summary>
        /// Mutable statics converted to bytes with UTF-8. The byte counts must be a key size and
        /// the block size that Rijndael accepts, or creating the encryptor or decryptor throws.
        /// </summary>
        public static string EncKey = "PLACEHOLDER_ENCRYPTION_KEY_32CHR";
        public static string IV = "PLACEHOLDER_IV16";

        /// <summary>
        /// T must be the type the data was serialized from, since XmlSerializer checks the root
        /// element against it.
        /// </summary>
        public static T StringToObject<T>(String base64data)
        {
            string data = ObjectStreamer.DecryptBase64(base64data, ObjectStreamer.EncKey);

            XmlSerializer xsSubmit = new XmlSerializer(typeof(T));
            return (T)xsSubmit.Deserialize(new StringReader(data));
        }

        public static string ObjectToString(object obj)
        {
            string xml = ObjectToXml(obj);
            return ObjectStreamer.EncryptBase64(xml, ObjectStreamer.EncKey);
        }

        /// <summary>
        /// Serializes using the object's runtime type, so a null obj throws. Writing into a
        /// StringWriter makes the XML declaration name UTF-16 as its encoding.
        /// </summary>
        public static string ObjectToXml(object obj)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.IO.StringWriter sww = new System.IO.StringWriter(sb);

            Type type = obj.GetType();
            XmlSerializer xsSubmit = new XmlSerializer(type);

            xsSubmit.Serialize(sww, obj);

            return sww.ToString();
        }

        /// <summary>
        /// Uses RijndaelManaged's defaults, CBC mode with PKCS7 padding, with the same IV for every
        /// call. Closing the CryptoStream writes the final padded block, so ms is read only after
        /// that.
        /// </summary>
        public static string EncryptBase64(string data, string key)
        {
            RijndaelManaged rj = new RijndaelManaged();

            byte[] btKey = System.Text.Encoding.UTF8.GetBytes(key);
            byte[] btIV = System.Text.Encoding.UTF8.GetBytes(ObjectStreamer.IV);
            byte[] btData = System.Text.Encoding.UTF8.GetBytes(data);

            ICryptoTransform ct = rj.CreateEncryptor(btKey, btIV);
            MemoryStream ms = new MemoryStream(data.Length * 5);
            CryptoStream cs = new CryptoStream(ms, ct, CryptoStreamMode.Write);
            cs.Write(btData, 0, btData.Length);
            cs.Close();

            byte[] encrypted = ms.ToArray();
            ms.Dispose();
            return System.Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Reverses EncryptBase64 with the same key and IV, decoding as UTF-8 only the dataRead
        /// bytes the CryptoStream returned.
        /// </summary>
        public static string DecryptBase64(string data, string key)
        {
            RijndaelManaged rj = new RijndaelManaged();

            byte[] btKey = System.Text.Encoding.UTF8.GetBytes(key);
            byte[] btIV = System.Text.Encoding.UTF8.GetBytes(ObjectStreamer.IV);
            byte[] btData = System.Convert.FromBase64String(data);

            ICryptoTransform ct = rj.CreateDecryptor(btKey, btIV);
            MemoryStream ms = new MemoryStream(data.Length * 5);
            ms.Write(btData, 0, btData.Length);
            ms.Seek(0, SeekOrigin.Begin);
            byte[] decrypted = new byte[data.Length * 5];
            CryptoStream cs = new CryptoStream(ms, ct, CryptoStreamMode.Read);
            int dataRead = cs.Read(decrypted, 0, decrypted.Length);
            cs.Close();
            ms.Dispose();
            return System.Text.Encoding.UTF8.GetString(decrypted, 0, dataRead);
        }
    }
}
