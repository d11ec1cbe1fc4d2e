/*
 * Covers the start and account helpers: a ServerConfig saved and read back through Encryptor in
 * the shape the config loader uses, current-user lookup, the login reply parser, the registration
 * validators, case-insensitive reading of server replies, and the onboarding version gate. Save
 * and Load work on the same per-instance temporary file with the same key. xUnit makes a new
 * instance for each test, so each test gets its own file, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Serialization;
using FenraNorLib.Data;
using Xunit;

namespace FenraNor.Tests
{
    /// <summary>
    /// The WPF-free cores of the start path and the server and account screens: the saved server
    /// config, the current user, the login reply, the registration validators, the server replies
    /// and the version gate.
    /// </summary>
    public class StartAndAccountTests : IDisposable
    {
        // The same 16-character form as the config loader's key: the cipher takes its ASCII bytes.
        private const string Key = "TEST_KEY_16CHARS";

        /// <summary>
        /// A fresh GUID in the name keeps each test's file apart from the others'.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "server_config_" + Guid.NewGuid().ToString("N") + ".hin");

        public void Dispose()
        {
            // File.Delete does not throw when the file is already gone, as after the
            // undecryptable-config test.
            File.Delete(_file);
        }

        /// <summary>
        /// Writes the config the way ServerConfigLoader does: an XmlSerializer fragment under a
        /// "server" root, encrypted.
        /// </summary>
        private void Save(ServerConfig config)
        {
            XmlDocument document = new XmlDocument();
            XmlNode root = document.AppendChild(document.CreateElement("server"));
            // The serializer writes its ServerConfig element as a child of the "server" root
            // through this navigator writer.
            using (XmlWriter writer = root.CreateNavigator().AppendChild())
            {
                writer.WriteWhitespace("");
                new XmlSerializer(typeof(ServerConfig)).Serialize(writer, config);
            }
            Encryptor.EncryptAndSerialize(_file, Key, document);
        }

        private ServerConfig Load(string key)
        {
            // Null means the file could not be decrypted, so there is no XML to read.
            string text = Encryptor.DecryptAndDeserialize(_file, key);
            if (text == null)
            {
                return null;
            }
            XmlDocument document = new XmlDocument();
            document.LoadXml(text);
            XmlNode root = document.SelectSingleNode("//server");
            // The root's inner XML is the serialized ServerConfig element, deserialized on its
            // own.
            return (ServerConfig)new XmlSerializer(typeof(ServerConfig)).Deserialize(new StringReader(root.InnerXml));
        }

        [Fact]
        public void ConfiguredServerSurvivesSaveAndLoad()
        {
            // RememberMeUserKey points at the user added below, which is what GetCurrentUser
            // finds.
            ServerConfig config = new ServerConfig { IsConfigured = true, IsEnterprise = true, Id = "ABCDEFGHIJKLMNO", RememberMeUserKey = "k1" };
            config.Servers.Add(new ServerModel { Id = "ABCDEFGHIJKLMNO", Key = "secret", Ip = "127.0.0.1", Name = "Server 1" });
            config.Users.Add(new UserConfig { UserKey = "k1", Email = "ann@example.com", Password = "enc", SoftwareKey = "abcd-efgh-ijkl-mnop" });

            Save(config);
            ServerConfig loaded = Load(Key);

            Assert.True(loaded.IsConfigured && loaded.IsEnterprise);
            ServerModel server = Assert.Single(loaded.Servers);
            Assert.Equal(("ABCDEFGHIJKLMNO", "secret", "127.0.0.1", "Server 1"), (server.Id, server.Key, server.Ip, server.Name));
            UserConfig user = loaded.GetCurrentUser();
            Assert.Equal(("ann@example.com", "enc", "abcd-efgh-ijkl-mnop"), (user.Email, user.Password, user.SoftwareKey));
        }

        [Fact]
        public void ConfigThatCannotBeDecryptedIsDeleted()
        {
            File.WriteAllText(_file, "not encrypted");

            // Load returns null, and DecryptAndDeserialize has deleted the file it could not
            // decrypt.
            Assert.Null(Load(Key));
            Assert.False(File.Exists(_file));
        }

        [Fact]
        public void CurrentUserIsFoundByKeyThenByEmail()
        {
            ServerConfig config = new ServerConfig { RememberMeUserKey = "k2" };
            config.Users.Add(new UserConfig { UserKey = "k1", Email = "ann@example.com" });
            config.Users.Add(new UserConfig { UserKey = "k2", Email = "bob@example.com" });

            // With no argument, the lookup uses RememberMeUserKey.
            Assert.Equal("bob@example.com", config.GetCurrentUser().Email);
            Assert.Equal("ann@example.com", config.GetCurrentUser("k1").Email);
            // A user saved before its key was known is still found by the e-mail it was saved under.
            Assert.Equal("k1", config.GetCurrentUser("ann@example.com").UserKey);
            // A value matching neither a key nor an e-mail gives null.
            Assert.Null(config.GetCurrentUser("nobody"));
        }

        [Fact]
        public void LoginReplyGivesTheUser()
        {
            // The fourth comma token holds the user fields, colon-separated, and the eighth field
            // is not read into the user.
            string[] tokens = "AUR,ULI,LOG_SUCCESS,Ann:Lee:1990-01-02:+61400000000:ann@example.com:Acme:Engineer:x:key-1".Split(',');

            UserData user = UserData.ProcessUserData(tokens[3]);

            Assert.Equal(("Ann", "Lee", "1990-01-02", "+61400000000"), (user.FirstName, user.LastName, user.Dob, user.PhoneNumber));
            Assert.Equal(("ann@example.com", "Acme", "Engineer", "key-1"), (user.Email, user.Company, user.Position, user.UserKey));
            // ToUserDataString joins the fields with "_:_" and appends its two arguments after the
            // position, leaving out the key.
            Assert.Equal("Ann_:_Lee_:_1990-01-02_:_+61400000000_:_ann@example.com_:_Acme_:_Engineer_:_old_:_new", user.ToUserDataString("old", "new"));
        }

        [Theory]
        [InlineData("192.168.0.1", true)]
        [InlineData("256.1.1.1", false)]
        [InlineData("1.2.3", false)]
        [InlineData(" ", false)]
        public void IPv4Rule(string address, bool isValid)
        {
            // An address needs four parts each within 0 to 255, so three parts, a part of 256 or a
            // blank string all fail.
            Assert.Equal(isValid, UserSettingsValidator.ValidateIPv4(address));
        }

        [Theory]
        [InlineData("65535", null)]
        [InlineData("", "Port cannot be empty.")]
        [InlineData("0", "Please enter a valid port within [1, 65535] range.")]
        [InlineData("http", "Please enter a valid port within [1, 65535] range.")]
        public void PortRule(string port, string? error)
        {
            // A valid port gives null. An empty one gets its own message, and 0 or a non-number
            // gets the range message.
            Assert.Equal(error, UserSettingsValidator.ValidatePort(port));
        }

        [Fact]
        public void DateOfBirthNeedsAllPartsAndAnAdult()
        {
            // The month is passed as its abbreviated name in the current culture.
            string Month(int month) => new DateTime(2000, month, 1).ToString("MMM", CultureInfo.CurrentCulture);
            DateTime adult = DateTime.Now.AddYears(-30);
            DateTime minor = DateTime.Now.AddYears(-17);

            // All three placeholders left unchanged means nothing was chosen yet, which gives no
            // error.
            Assert.Equal("", UserSettingsValidator.ValidateDOB("Day", "Month", "Year"));
            // Thirty years ago passes; seventeen years ago is under 18 and gets the age message.
            Assert.Equal("", UserSettingsValidator.ValidateDOB(adult.Day.ToString(), Month(adult.Month), adult.Year.ToString()));
            Assert.Equal("You must be from 18 to 150 years old to register an account.",
                UserSettingsValidator.ValidateDOB(minor.Day.ToString(), Month(minor.Month), minor.Year.ToString()));
            // A mix of chosen and placeholder fields is an error of its own.
            Assert.Equal("Date of Birth cannot be missing fields.", UserSettingsValidator.ValidateDOB("1", "Month", "1990"));
        }

        /// <summary>
        /// The pages read JSON replies case-insensitively; the sender's serial must not collide
        /// with the "uuid" list, or every reply would fail to read.
        /// </summary>
        [Fact]
        public void ServerReplyIsReadCaseInsensitively()
        {
            JsonObject json = JsonNode.Parse("{\"t\":\"acc\",\"act\":\"qry_keys\",\"reply\":1,\"uuid\":[\"s1\"],\"payload\":{\"keys\":[{\"name\":\"Office\",\"softwareKey\":\"abcd-efgh-ijkl-mnop\",\"state\":1,\"group\":\"g1\"}]}}").AsObject();
            JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

            ServerMessage message = JsonSerializer.Deserialize<ServerMessage>(json, options);
            // Payload stays a JsonObject, so its "keys" node is deserialized separately with the
            // same options.
            List<SoftwareKeyModel> keys = JsonSerializer.Deserialize<List<SoftwareKeyModel>>(message.Payload["keys"], options);

            Assert.Equal(("acc", "qry_keys", 1), (message.Type, message.Action, message.Reply));
            // The "uuid" array maps to Uuids.
            Assert.Equal(new[] { "s1" }, message.Uuids);
            SoftwareKeyModel key = Assert.Single(keys);
            Assert.Equal(("Office", "abcd-efgh-ijkl-mnop", 1, "g1"), (key.Name, key.SoftwareKey, key.State, key.Group));
        }

        /// <summary>
        /// The version names the data folder and is stored as the onboarding tour's version, so
        /// it has no source revision and passes the tour's minimum once seen.
        /// </summary>
        [Fact]
        public void ProgramVersionPassesTheOnboardingMinimum()
        {
            string version = Utils.GetSoftwareVersionWithoutRevision();

            // Three numeric parts only, with no revision.
            Assert.Matches(@"^\d+\.\d+\.\d+$", version);
            // The program's own version must clear the tour's minimum, or the tour could never be
            // marked as seen.
            Assert.True(new ServerInfoModel { Version = version }.IsGreaterVersion(ServerConfig.MinimumOnboardingVersion));
        }
    }
}
