/*
 * Reads named values from the appSettings section of the current web application. A missing
 * section or key is logged and then turned into a thrown exception. Callers that have a fallback
 * catch that exception.
 */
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
            // The section is taken through HttpContext, so this works only during a web request.
            NameValueCollection appSettings = (NameValueCollection)HttpContext.Current.GetSection("appSettings");

            if (appSettings == null)
            {
                string error = string.Format("Неверный файл конфигурации. Отсутствует секция {0}", "appSettings");

                Logger.Error(error);

                throw new Exception(error);
            }

            string[] values = appSettings.GetValues(optionName);

            // A key that is present but empty yields an array holding an empty string, so it is
            // returned rather than rejected.
            if (values == null || values.Length == 0)
            {
                string error = string.Format("Неверный файл конфигурации. Отсутствует настройка {0}", optionName);

                Logger.Error(error);

                throw new Exception(error);
            }

            // When a key has several values, the first one wins.
            return values[0];
        }
    }
}
