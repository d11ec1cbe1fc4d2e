/*
 * Writes XML documents to a file through a Rijndael encrypting stream and reads the file back as
 * decrypted text. The ASCII bytes of key are passed as both key and IV, so their length must suit
 * the cipher for both roles. Read a file written by either EncryptAndSerialize overload with
 * DecryptAndDeserialize and the same key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace FenraNor
{
    public class Encryptor
    {
        public static void EncryptAndSerialize(string filename, string key, XmlDocument obj)
        {
            byte[] keyb = Encoding.ASCII.GetBytes(key);
            RijndaelManaged rij = new RijndaelManaged();
            // FileMode.Create truncates any existing file before the encrypted bytes are written.
            using (var writer = File.Open(filename, FileMode.Create))
            {
                // Disposing the CryptoStream writes the final padded block, and this must happen
                // before the file is closed below.
                using (var cs = new CryptoStream(writer, rij.CreateEncryptor(keyb, keyb), CryptoStreamMode.Write))
                {
                    XmlSerializer xs = new XmlSerializer(typeof(XmlDocument));
                    xs.Serialize(cs, obj);
                }
                writer.Close();
            }
        }

        public static void EncryptAndSerialize(string filename, string key, XDocument document)
        {
            byte[] keyb = Encoding.ASCII.GetBytes(key);
            RijndaelManaged rij = new RijndaelManaged();
            // The streams are disposed in reverse order: the XmlWriter flushes into the
            // CryptoStream, which then writes its final block before the file closes.
            using (var writer = File.Open(filename, FileMode.Create))
            using (var cs = new CryptoStream(writer, rij.CreateEncryptor(keyb, keyb), CryptoStreamMode.Write))
            using (var xml = XmlWriter.Create(cs))
            {
                document.Save(xml);
            }
        }

        /// <summary>
        /// Returns the decrypted text, or null if decryption or reading fails. On failure the file
        /// is deleted. A missing file throws from the FileStream constructor, and a key of the wrong
        /// size from CreateDecryptor, both outside the try; the file is closed either way.
        /// </summary>
        public static string DecryptAndDeserialize(string filename, string key)
        {
            using var file = new FileStream(filename, FileMode.Open);
            var reader = new StreamReader(file);
            byte[] keyb = Encoding.ASCII.GetBytes(key);
            RijndaelManaged rij = new RijndaelManaged();
            CryptoStream cs = new CryptoStream(file, rij.CreateDecryptor(keyb, keyb), CryptoStreamMode.Read);

            string content = null;
            try
            {
                // ReadToEnd is where a wrong key or a damaged file shows up as an exception, which
                // the catch below handles.
                using (StreamReader sr = new StreamReader(cs)) content = sr.ReadToEnd();
                reader.Close();
                file.Close();
            }
            catch (Exception )
            {
                reader.Close();
                file.Close();
                // Runs after both Close calls, so the file's handle is released before
                // File.Delete.
                File.Delete(filename);
            }

            return content;
        }
    }
}
