using System;
using System.Collections.Specialized;
using System.Web;

namespace NorveVia
{
    public class Utils
    {
        public const string UPLOADS_DIR = "uploads";
        public const string DEFAULT_DIR_SETTING = "DefaultDir";

        /// <summary>
        /// Дает настройку по ключу из файла конфигурации
        /// </summary>
        /// <param name="optionName"></param>
        /// <returns></returns>
        public static string GetSetting(string optionName)
        {
            object appSection = HttpContext.Current.GetSection("appSettings");

            NameValueCollection appSettings = (NameValueCollection)appSection;

            if (appSettings == null)
            {
                string error = string.Format("Неверный файл конфигурации. Отсутствует секция {0}", "appSettings");

                Logger.Error(error);

                throw new Exception(error);
            }

            string[] theDirs = appSettings.GetValues(optionName);

            if (theDirs == null || theDirs.Length == 0)
            {
                string error = string.Format("Неверный файл конфигурации. Отсутствует настройка {0}", optionName);

                Logger.Error(error);

                throw new Exception(error);
            }

            return theDirs[0];
        }
    }
}
