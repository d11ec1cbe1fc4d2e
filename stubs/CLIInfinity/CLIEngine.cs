// A plain stand-in for the native CLIInfinity engine and the server behind it, which can't be
// had. It never opens a socket and does no video.

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace CLIInfinity
{
    /// <summary>
    /// Answers the program's requests in place of the native engine. A request is the text
    /// {"category":..,"command":..,"data":..} and a reply is {"result":..} or empty, as the
    /// program's JsonInteropUtils writes and reads them. A "set_name" request keeps its data and
    /// the matching "get_name" of the same category answers it; any other request gets an empty
    /// reply. For the "server" requests it stands in for the sign-in service, which answers every
    /// sign-in and account request with success from the request's own fields, and for the licence
    /// server, which refuses every key. Those answers come back through the server-message
    /// callback on a pool thread, as the native thread would send them.
    /// </summary>
    public class CLIEngine
    {
        /// <summary>
        /// The account message types, numbered as the program's CSEngine.AccountMessageType.
        /// </summary>
        private enum AccountMessageType
        {
            LOGIN = 0,
            REGISTER = 1,
            ACTIVATE_KEY = 2,
            REGISTER_KEY = 4,
            RESET_PASSWORD = 5,
            DELETE_ACCOUNT = 6,
            LOGOUT = 9,
        }

        // The server version reported on "srv/inf": the lowest one the program accepts.
        private const string ServerVersion = "1.0.54";

        /// <summary>
        /// An account as the sign-in service keeps it. Fields are first name, last name, date of
        /// birth, phone, email, company and position.
        /// </summary>
        private class Account
        {
            public string[] Fields;
            public string Password;
            public string Key;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private Account _user;
        private CLIOnStringDelegate _onServerMessage;
        private bool _isRunning;

        /// <summary>
        /// There is no server to connect to; the callbacks set next are all it needs.
        /// </summary>
        public void Setup()
        {
        }

        public void Destroy()
        {
            _onServerMessage = null;
            _isRunning = false;
        }

        /// <summary>
        /// The stand-in draws no video, so it keeps neither the window nor the version.
        /// </summary>
        public void Init(IntPtr hwnd, string version)
        {
        }

        public void Start()
        {
            _isRunning = true;
        }

        public void Stop()
        {
            _isRunning = false;
        }

        public bool IsRunning()
        {
            return _isRunning;
        }

        public void SetOnServerMessage(CLIOnStringDelegate cb)
        {
            _onServerMessage = cb;
        }

        /// <summary>
        /// No device ever connects to the stand-in, so it never asks.
        /// </summary>
        public void SetOnConnectionAccepted(CLIOnReturnStringWithStringDelegate cb)
        {
        }

        /// <summary>
        /// The stand-in has no engine states to report.
        /// </summary>
        public void SetOnEngineStateChange(CLIOnStringDelegate cb)
        {
        }

        public string ProcessEngineRequest(string request)
        {
            JsonNode node = JsonNode.Parse(request);
            string category = (string)node["category"];
            string command = (string)node["command"];
            JsonNode data = node["data"];

            if (category == "server")
                return ProcessServerRequest(command, data);
            if (command.StartsWith("set_"))
            {
                CLISettingsConfigurator.Keep(category + "/" + command.Substring(4), data);
                return "";
            }
            if (command.StartsWith("get_"))
                return Reply(CLISettingsConfigurator.Kept(category + "/" + command.Substring(4)));
            return "";
        }

        private static string Reply(JsonNode result)
        {
            if (result == null)
                return "";
            return new JsonObject { ["result"] = result }.ToJsonString();
        }

        private string ProcessServerRequest(string command, JsonNode data)
        {
            switch (command)
            {
                case "send_account_message":
                    AnswerAccountMessage((AccountMessageType)(int)data["type"], (string)data["message"]);
                    return "";
                case "send_acc_json_message":
                    AnswerJsonMessage(JsonNode.Parse((string)data)["data"]);
                    return "";
                case "load_user":
                    SignIn((string)data["email"], (string)data["password"]);
                    return Reply(true);
                case "get_user_account":
                    UpdateAccount(((string)data).Split("_:_"));
                    return Reply(true);
                case "get_encrypted_pwd":
                    lock (_lock)
                    {
                        return Reply(_user?.Password);
                    }
                default:
                    return "";
            }
        }

        private void AnswerAccountMessage(AccountMessageType type, string message)
        {
            switch (type)
            {
                case AccountMessageType.LOGIN:
                    // "<email>,<password>"; the password may hold commas itself.
                    int comma = message.IndexOf(',');
                    SignIn(message.Substring(0, comma), message.Substring(comma + 1));
                    break;
                case AccountMessageType.REGISTER:
                    Register(message.Split("_:_"));
                    break;
                case AccountMessageType.RESET_PASSWORD:
                    // "<email>,<phone>"; the reply carries exactly three tokens.
                    SendServerText("AUR,URP," + message.Split(',')[0]);
                    break;
                case AccountMessageType.DELETE_ACCOUNT:
                    DeleteUser();
                    break;
                case AccountMessageType.LOGOUT:
                    lock (_lock)
                    {
                        _user = null;
                    }
                    break;
                case AccountMessageType.ACTIVATE_KEY:
                    SendServerText("AUR,RSI,KEY_INVALID," + message);
                    break;
                case AccountMessageType.REGISTER_KEY:
                    // "<key>,<device name>"
                    SendServerText("ATR,ASI,KEY_INVALID," + message.Split(',')[0]);
                    break;
            }
        }

        /// <summary>
        /// Answers the server's JSON queries that come on the account channel: the server version,
        /// and the user's software keys, of which the licence server has none.
        /// </summary>
        private void AnswerJsonMessage(JsonNode query)
        {
            string type = (string)query["t"];
            string action = (string)query["act"];
            JsonObject payload;
            if (type == "srv" && action == "inf")
                payload = new JsonObject { ["v"] = ServerVersion };
            else if (type == "acc" && action == "qry_keys")
                payload = new JsonObject { ["keys"] = new JsonArray() };
            else
                return;

            Send(new JsonObject
            {
                ["raw"] = "RAW_JSON",
                ["json"] = new JsonObject { ["t"] = type, ["act"] = action, ["reply"] = 1, ["payload"] = payload }
            });
        }

        private void SignIn(string email, string password)
        {
            string userData;
            lock (_lock)
            {
                _user = AccountFor(email);
                _user.Password = password;
                userData = UserData(_user);
            }
            SendServerText("AUR,ULI,LOG_SUCCESS," + userData);
        }

        /// <summary>
        /// fields: first name, last name, date of birth, phone, email, company, position, password.
        /// </summary>
        private void Register(string[] fields)
        {
            string email = fields[4];
            lock (_lock)
            {
                _accounts[email] = new Account { Fields = fields[..7], Password = fields[7], Key = KeyFor(email) };
            }
            SendServerText("ATR,REG,REG_SUCCESS," + email);
        }

        /// <summary>
        /// fields: the seven account fields, the new password and the current one. The account
        /// keeps its key when its email changes.
        /// </summary>
        private void UpdateAccount(string[] fields)
        {
            string email = fields[4];
            string userData;
            lock (_lock)
            {
                Account account = _user ?? AccountFor(email);
                _accounts.Remove(account.Fields[4]);
                account.Fields = fields[..7];
                account.Password = fields[7];
                _accounts[email] = account;
                _user = account;
                userData = UserData(account);
            }
            SendServerText("AUR,UPU," + userData + "," + email);
        }

        /// <summary>
        /// The reply carries exactly three tokens.
        /// </summary>
        private void DeleteUser()
        {
            string email = "";
            lock (_lock)
            {
                if (_user != null)
                {
                    email = _user.Fields[4];
                    _accounts.Remove(email);
                    _user = null;
                }
            }
            SendServerText("AIR,DEL," + email);
        }

        /// <summary>
        /// An email the service hasn't seen yet gets an account with only the email and the date
        /// of birth that the program reads as unset.
        /// </summary>
        private Account AccountFor(string email)
        {
            if (!_accounts.TryGetValue(email, out Account account))
            {
                account = new Account { Fields = new[] { "", "", "1900-01-01", "", email, "", "" }, Key = KeyFor(email) };
                _accounts[email] = account;
            }
            return account;
        }

        /// <summary>
        /// The user key (UserData.UserKey, not a software key): the same email always gets the
        /// same one, so a user is found again after a restart.
        /// </summary>
        private static string KeyFor(string email)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email))).Substring(0, 16);
        }

        /// <summary>
        /// The nine ':'-separated fields the program's UserData reads: the seven account fields,
        /// an unused one and the key.
        /// </summary>
        private static string UserData(Account account)
        {
            return string.Join(":", account.Fields) + "::" + account.Key;
        }

        private void SendServerText(string text)
        {
            Send(JsonValue.Create(text));
        }

        /// <summary>
        /// Sends {"server_msg": message} to the callback on a pool thread. Nothing is sent while
        /// no callback is set, before Setup or after Destroy.
        /// </summary>
        private void Send(JsonNode message)
        {
            string text = new JsonObject { ["server_msg"] = message }.ToJsonString();
            Task.Run(() => _onServerMessage?.Invoke(text));
        }
    }
}
