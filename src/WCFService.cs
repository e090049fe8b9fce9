/*
 * Sends uploads and downloads to a remote upload service through a client library, passing file
 * content through a file in the application's "temp" folder. For an upload, the last
 * backslash-separated segment names the temp file and the first segment becomes the credential
 * user name. The temp file is deleted in a finally block. A download asks the service to write
 * into a fresh temp path, then reads those bytes and deletes the file. The service address comes
 * from the WcfServiceUrl setting or is derived from the current request URL.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Services;

namespace NorveVia
{
    /// <summary>
    /// Класс, подержки операции загрузки файлов через WCF сервис
    /// </summary>
    public class WCFService
    {
        /// <summary>
        /// Used when neither the path nor the DefaultDir setting supplies a user name.
        /// </summary>
        private const string DEFAULT_USERNAME = ".default";
        private const string TEMP_DIR = "temp";
        private const string WCFURL_SETTING = "WcfServiceUrl";

        private static string WcfServiceUrl
        {
            get
            {
                // A missing setting makes GetSetting log an error and throw. The empty catch
                // swallows that and falls through to deriving the address.
                try
                {
                    string wcfUrl = Utils.GetSetting(WCFURL_SETTING);
                    if (!String.IsNullOrEmpty(wcfUrl))
                    {
                        return wcfUrl;
                    }
                }
                catch
                {
                }
                // The last URL segment, including any query string, is replaced: a request ending
                // in /app/Upload.asmx yields /app/UploadService.svc.
                string uri = HttpContext.Current.Request.Url.AbsoluteUri;
                string[] rootUrls = uri.Split('/');
                rootUrls[rootUrls.Length - 1] = "UploadService.svc";
                return String.Join("/", rootUrls);
            }
        }

        /// <summary>
        /// Загружает файлы.
        /// Метод умеет создавать тверую структуру каталогов 
        /// </summary>
        /// <param name="fileName">Имя файла. Косая черта в качестве разделителя</param>
        /// <param name="bytes">Данные файла</param>
        /// <param name="err_flag">Флаг ошибки</param>
        public static string UploadFile(string fileName, byte[] bytes, out byte err_flag)
        {
            string fullName = null;
            try
            {
                // For "docs\sub\a.pdf", names is {docs, sub, a.pdf}: name is "a.pdf" and the user
                // is "docs". A bare "a.pdf" has one segment, so the user comes from the setting
                // instead.
                var names = fileName.Trim(new[] { '\\' }).Split(new[] { '\\' });
                var name = names[names.Length - 1];
                // The flag is set before the tmp.tmp check so that the early return counts as
                // success.
                err_flag = 0;
                if (name.Equals("tmp.tmp", StringComparison.InvariantCultureIgnoreCase))
                {
                    // временный файл не грузим
                    return "tmp.tmp";
                }
                // fullName is assigned before any service call, so the finally block deletes the
                // temp file even when connecting or uploading fails.
                fullName = SaveTempFile(name, bytes);
                var connectionParams = new Keysystems.WCF.Common.ConnectionParams(WcfServiceUrl);
                string userName = "";
                if (names.Length >= 2)
                    userName = names[0]; 
                else
                {
                    try
                    {
                        userName = Utils.GetSetting(Utils.DEFAULT_DIR_SETTING);
                    }
                    catch { }
               }
                if (String.IsNullOrEmpty(userName))
                    userName = DEFAULT_USERNAME;
                var credentials = new Keysystems.WCF.Common.CredentialInfo { UserName = userName };
                using (var svc = new Keysystems.WCF.UploadService.Client.UploadService(connectionParams, 65536))
                {
                    svc.Credentials = credentials;

                    // The service's returned string is passed back to the caller as the upload
                    // result.
                    return svc.UploadFile(fullName, true, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(String.Format("Ошибка загрузки файла {0}. ", fileName), ex);

                err_flag = 1;

                return ex.Message;
            }
            finally
            {
                if (fullName != null)
                    File.Delete(fullName);
            }
        }

        /// <summary>
        /// Дает путь к временному файлу
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static string MakeTempFile(string fileName)
        {
            // Mapped against the current request, so a request context is required.
            string dir = HttpContext.Current.Server.MapPath(TEMP_DIR);
            // Strips any directory parts, so the temp file always lands directly in the temp
            // folder.
            fileName = Path.GetFileName(fileName);
            string fullName;
            string pref = "";
            // готовим имя таким, чтобы не затереть существующий файл
            do
            {
                // The first pass tries the bare name ("temp\a.pdf"). Later passes prefix the
                // current ticks ("temp\<ticks>_a.pdf") until no file with that name exists. The
                // file is only named here, not created.
                fullName = String.Format("{0}\\{1}{2}", dir, pref, fileName);
                pref = String.Format("{0}_", DateTime.Now.Ticks);
            } while (File.Exists(fullName));

            return fullName;
        }

        /// <summary>
        /// Сохраняет временный файл
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private static string SaveTempFile(string fileName, byte[] data)
        {
            string fullName = MakeTempFile(fileName);
            // CreateNew fails if another request took the same name after the existence check;
            // UploadFile's catch turns that into flag 1.
            using (var file = new FileStream(fullName, FileMode.CreateNew))
            {
                // Null data produces an empty file.
                int len = (data == null) ? 0 : data.Length;

                file.Write(data ?? new byte[0], 0, len);

                file.Close();
            }

            return fullName;
        }

        /// <summary>
        /// Загружает несколько файлов.
        /// Повторяет метод FileService, но загружает файлы через WCF сервис
        /// </summary>
        /// <param name="fNames"></param>
        /// <param name="filesData"></param>
        /// <param name="err_flags"></param>
        /// <returns></returns>
        public static string[] UploadMultiFile(string[] fNames, byte[][] filesData, out byte[] err_flags)
        {
            // Validation failures return one-element arrays, whatever the input count. Per-file
            // failures do not throw, because UploadFile catches them, so each file gets its own
            // flag and message.
            try
            {
                if (fNames == null)
                    throw new ArgumentNullException("fNames", "Не инициализирован параметр fNames");
                if (filesData == null)
                    throw new ArgumentNullException("filesData", "Не инициализирован параметр filesData");
                if (fNames.Length != filesData.Length)
                    throw new ArgumentException("Число сохраняемых файлов не равно числу переданных файлов");
                string[] rootDirs = new string[fNames.Length];
                err_flags = new byte[fNames.Length];
                for (int i = 0; i < fNames.Length; i++)
                    rootDirs[i] = UploadFile(fNames[i], filesData[i], out err_flags[i]);
                return rootDirs;
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка загрузки файлов. ", ex);
                err_flags = new byte[1] { 1 };
                return new string[1] { ex.Message };
            }
        }


        /// <summary>
        /// Удаляет файл
        /// </summary>
        /// <param name="name">Имя файла</param>
        /// <param name="err_flag">Флаг ошибки. Всегда 0</param>
        public static string RemoveFile(string name, out byte err_flag)
        {
            err_flag = 0;
            return "Файл успешно удален";
        }

        /// <summary>
        /// Дает загрузку файла
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <param name="err_flag">Флаг ошибки</param>
        public static byte[] GetFile(string fileName, out byte err_flag)
        {
            // Slashes are trimmed from both ends, but splitting uses backslashes only. The first
            // segment is the user name, the last names the local temp file, and the whole trimmed
            // name is sent to the service. No try block surrounds this code, so service or I/O
            // exceptions reach the caller instead of setting the flag.
            fileName = fileName.Trim(new[] { '\\', '/' });
            string[] names = fileName.Split(new[] { '\\' });
            string name = names[names.Length - 1];
            var connectionParams = new Keysystems.WCF.Common.ConnectionParams(WcfServiceUrl);
            string targetFile = MakeTempFile(name);
            var credentials = new Keysystems.WCF.Common.CredentialInfo { UserName = names[0] };

            using (var svc = new Keysystems.WCF.UploadService.Client.UploadService(connectionParams, 65536))
            {
                svc.Credentials = credentials;

                bool result = svc.DownloadFile(fileName, targetFile, false, false);

                // On failure, the message text is returned as bytes. Callers tell it apart from
                // file content only by the flag.
                if (!result)
                {
                    err_flag = 1;
                    Logger.Error("Ошибка загрузки файла из WCF сервиса.");
                    return Encoding.UTF8.GetBytes("Ошибка загрузки файла из WCF сервиса.");
                }

                using (var file = new FileStream(targetFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var bytes = new byte[file.Length];

                    file.Read(bytes, 0, bytes.Length);

                    // Closing here releases the handle, so the delete below does not run against
                    // an open file.
                    file.Close();

                    File.Delete(targetFile);

                    err_flag = 0;

                    return bytes;
                }
            }
        }
    }

}
