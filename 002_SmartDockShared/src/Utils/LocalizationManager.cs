using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SmartDockDeploymentApp.Utils
{
    public class LocalizationManager
    {
        private Dictionary<string, string> _translations = new();

        public string CurrentCulture { get; set; } = "en-US";

        /// <summary>
        /// On any failure the table is emptied and CurrentCulture keeps its old value, so the
        /// indexer returns keys.
        /// </summary>
        public void LoadCulture(string culture)
        {
            string filename = $"{culture}.json";

            try
            {
                string json = LoadEmbeddedJson(filename);

                _translations = JsonSerializer.Deserialize<Dictionary<string, string>>(json);

                CurrentCulture = culture;
            }
            catch
            {
                _translations = new Dictionary<string, string>();
            }
        }

        public static string LoadEmbeddedJson(string filename)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            // 取得真實的 manifest resource 名稱
            string resourceName =
                $"DockApp.Resources.Image." +
                $"{assembly.GetName().Name}" +
                ".Strings." + filename;

            // A missing resource gives a null stream, which makes StreamReader throw. LoadCulture
            // catches that.
            using var stream = assembly.GetManifestResourceStream(resourceName);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }


        /// <summary>
        /// A missing key returns the key itself, so untranslated text shows its key.
        /// </summary>
        public string this[string key]
        {
            get
            {
                if (_translations.TryGetValue(key, out var value))
                    return value;

                // 尚未翻譯則回傳 key
                return key;
            }
        }

        /// <summary>
        /// Sets only CurrentCulture, from Language.ini decoded from Base64 and then AES-ECB
        /// decrypted. LoadCulture must still be called to load translations. A missing file or any
        /// failure gives "en-US".
        /// </summary>
        public void ReadLanguageFromDatabase(string _path)
        {
            try
            {
                var _directory = System.IO.Path.Combine(_path, RestfulAPI_SimDatabase.SimulationDatabase.SimulationDatabaseWord);
                _directory = System.IO.Path.Combine(_directory, "UserInterface");
                _directory = System.IO.Path.Combine(_directory, "Language.ini");

                if (!System.IO.File.Exists(_directory))
                {
                    CurrentCulture = "en-US";
                    return;
                }

                string temp = System.IO.File.ReadAllText(_directory);
                byte[] tempbtye = System.Convert.FromBase64String(temp);
                string content = RestfulAPI_Server.Utils.AES_ECB_Manager.Decrypt(tempbtye, RestfulAPI_Server.Utils.AES_ECB_Manager.TheKey);


                // Used as-is, with no trimming or check against the available cultures.
                CurrentCulture = content;
            }
            catch
            {
                CurrentCulture = "en-US";
            }
        }
    }
}
