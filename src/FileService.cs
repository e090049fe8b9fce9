using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Web;


namespace NorveVia
{
    /// <summary>
    /// Класс для работы с загружаемыми файлами
    /// Все пути могут быть относительными. И для url, и для физического пути
    /// Логически привязан к классу Utils
    /// </summary>
    public class FileService
    {
        private const string PRIMARY_PATH_SETTING = "PrimaryPath";
        /// <summary>
        /// Возвращает основной путь для складывания догружаемых файлов в настройках. Если его нет, то главный из MapPath
        /// </summary>
        /// <returns></returns>
        private static string GetBasePrimaryPath()
        {
            // GetSetting throws when the key is absent from appSettings, so only a present but
            // empty value reaches the MapPath fallback.
            string basePrimaryPath = Utils.GetSetting(PRIMARY_PATH_SETTING);
            if (String.IsNullOrEmpty(basePrimaryPath))
            {
                // ищем относительно главного каталога 
                basePrimaryPath = System.Web.HttpContext.Current.Server.MapPath(Utils.UPLOADS_DIR);
            }
            return basePrimaryPath;
        }

        /// <summary>
        /// Загружает файлы.
        /// Метод умеет создавать тверую структуру каталогов 
        /// </summary>
        /// <param name="fName">Имя файла. Косая черта в качестве разделителя</param>
        /// <param name="data">Данные файла</param>
        /// <param name="err_flag">Флаг ошибки</param>
        public static string UploadFile(string fName, byte[] data, out byte err_flag)
        {
            FileStream file = null;
            try
            {
                // "tmp.tmp" is a placeholder. Nothing is written, and the name is returned as is
                // with err_flag 0.
                if (fName.Equals("tmp.tmp", StringComparison.InvariantCultureIgnoreCase))
                {
                    // временный файл не грузим
                    err_flag = 0;
                    return "tmp.tmp";
                }

                // Only a backslash splits folders at this step.
                string[] names = fName.Split('\\');
                if (names.Length == 1)
                {   // нет простроенной структуры каталогов. Вставляем в каталог по умолчанию
                    // A bare name is placed under DefaultDir and a per-day folder, so "f.txt"
                    // becomes "<DefaultDir>\<yyyyMMdd>\f.txt".
                    names = new string[] { Utils.GetSetting(Utils.DEFAULT_DIR_SETTING), DateTime.Now.ToString("yyyyMMdd"), fName };
                }
                string fileName = fName;
                string basePrimaryPath = GetBasePrimaryPath();
                string dir = basePrimaryPath;
                char[] cutChars = new char[] { '\\' };
                // Always true here, because a single-segment name was expanded above.
                if (names.Length > 1)
                {
                    fileName = names[names.Length - 1];
                    // Blanking the last slot lets Join yield only the folder part. For example,
                    // {"docs","x","f.txt"} joins to "docs\x\", which trims to "docs\x".
                    names[names.Length - 1] = "";
                    dir = String.Format("{0}\\{1}", dir, String.Join("\\", names).Trim(cutChars));
                    // Checked before CreateDirectory so that ".." segments cannot create folders
                    // outside the root.
                    if (!IsInsideBase(basePrimaryPath, dir))
                        throw new ArgumentException("Недопустимое имя файла", "fName");
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                }
                // готовим имя таким, чтобы не затереть существующий файл
                string loc;
                // The tick-count prefix keeps stored names distinct, giving "<ticks>_f.txt". The
                // loop retries while a file with that name exists.
                do
                {
                    loc = String.Format("{0}\\{1}_{2}", dir, DateTime.Now.Ticks, fileName);
                } while (File.Exists(loc));
                // Checked again on the final path, because the file name segment was not part of
                // the folder check.
                if (!IsInsideBase(basePrimaryPath, loc))
                    throw new ArgumentException("Недопустимое имя файла", "fName");
                // CreateNew fails rather than overwrite if another request took the same name
                // between the check and the open. That failure returns with err_flag 1.
                file = new FileStream(loc, FileMode.CreateNew);
                // Null data produces an empty file.
                int len = (data == null) ? 0 : data.Length;
                file.Write(data ?? new byte[0], 0, len);
                err_flag = 0;
                // Сдвигаем установки, чтобы в результате избавиться от главных 
                // путей.
                dir = loc.Substring(basePrimaryPath.Length).Trim(cutChars);

                // добавили основной uploads
                if (!dir.StartsWith(Utils.UPLOADS_DIR))
                    dir = String.Format("{0}\\{1}", Utils.UPLOADS_DIR, dir.TrimStart(cutChars));

                return dir;
            }
            catch (Exception ex)
            {
                // Every failure, including the traversal ArgumentException, is reported through
                // err_flag 1 and the message text and is never thrown.
                Logger.Error(String.Format("Ошибка загрузки файла {0}. ", fName), ex);
                err_flag = 1;
                return ex.Message;
            }
            finally
            {
                // Closed here so that the handle is released on the error paths too.
                if (file != null)
                    file.Close();
            }
        }

        /// <summary>
        /// Загружает несколько файлов.
        /// Метод умеет создавать тверую структуру каталогов 
        /// </summary>
        /// <param name="fNames">Имена файлов. Косая черта в качестве разделителя</param>
        /// <param name="filesData">Данные файлов</param>
        /// <param name="err_flags">Флаги ошибки, возвращаемые из метода загрузки файла</param>
        public static string[] UploadMultiFile(string[] fNames, byte[][] filesData, out byte[] err_flags)
        {
            // Per-file failures stay in err_flags at the same index. Only argument errors reach
            // this catch, which returns one-element arrays whatever the input length.
            try
            {
                if (fNames == null)
                    throw new ArgumentNullException("fNames", "Не инициализирован параметр fNames");
                if (filesData == null)
                    throw new ArgumentNullException("filesData", "Не инициализирован параметр filesData");
                // Names and data are paired by index.
                if (fNames.Length != filesData.Length)
                    throw new ArgumentException("Число сохраняемых файлов не равно числу переданных файлов");
                string[] rootDirs = new string[fNames.Length];
                err_flags = new byte[fNames.Length];
                for (int i = 0; i < fNames.Length; i++)
                {
                    rootDirs[i] = UploadFile(fNames[i], filesData[i], out err_flags[i]);
                }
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
        /// Проверяет, что путь находится внутри базового каталога
        /// </summary>
        private static bool IsInsideBase(string basePath, string path)
        {
            // GetFullPath resolves ".." first. The trailing separator on both sides stops a
            // sibling such as "uploads2" from matching base "uploads". Case is ignored, as Windows
            // paths are.
            string fullBase = Path.GetFullPath(basePath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Дает главный путь относительно той, откуда идет загрузка
        /// </summary>
        /// <returns></returns>
        private static string GetVirtualRoot()
        {
            // Replaces the last URL segment with the uploads folder, so
            // ".../svc/UploadService.asmx" becomes ".../svc/uploads".
            string uri = HttpContext.Current.Request.Url.AbsoluteUri;
            string[] rootUrls = uri.Split('/');
            rootUrls[rootUrls.Length - 1] = Utils.UPLOADS_DIR;
            return String.Join("/", rootUrls);
        }

        /// <summary>
        /// Удаляет файл
        /// </summary>
        /// <param name="fName">Имя файла</param>
        /// <param name="err_flag">Флаг ошибки. Если возвращается 0, то ошибки не было</param>
        public static string RemoveFile(string fName, out byte err_flag)
        {

            try
            {
                // The placeholder is never deleted and is still reported as removed.
                if (!fName.Equals("tmp.tmp", StringComparison.InvariantCultureIgnoreCase))
                {
                    // временный не удаляем
                    string rootUrl = GetVirtualRoot();
                    if (fName.StartsWith(rootUrl, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The +1 skips the separator after the root URL.
                        fName = fName.Substring(rootUrl.Length + 1).Trim('\\', '/');
                    }
                    if (fName.StartsWith(Utils.UPLOADS_DIR, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Drops "uploads" and its separator so the rest is relative to the primary
                        // root. This prefix match ignores case.
                        fName = fName.Substring(Utils.UPLOADS_DIR.Length + 1);
                    }

                    string basePrimaryPath = GetBasePrimaryPath();
                    string loc = String.Format("{0}\\{1}", basePrimaryPath, fName);
                    // A path outside the root is reported the same way as a missing file.
                    if (!IsInsideBase(basePrimaryPath, loc) || !File.Exists(loc))
                    {
                        err_flag = 1;
                        return "Файл не существует";
                    }
                    File.Delete(loc);
                }
                err_flag = 0;
                return "Файл успешно удален";
            }
            catch (Exception ex)
            {
                Logger.Error(String.Format("Ошибка удаления файла {0}. ", fName), ex);
                err_flag = 1;
                return ex.Message;
            }
        }



        /// <summary>
        /// Дает загрузку файла
        /// </summary>
        /// <param name="fName">Имя файла</param>
        /// <param name="err_flag">Флаг ошибки</param>
        public static byte[] GetFile(string fName, out byte err_flag)
        {
            // Trimming and URL stripping run before the try, so a null name throws to the caller
            // instead of setting err_flag.
            fName = fName.Trim('\\', '/');
            string rootUrl = GetVirtualRoot();
            if (fName.StartsWith(rootUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                fName = fName.Substring(rootUrl.Length + 1).Trim('\\', '/');
            }

            try
            {
                if (fName.StartsWith(Utils.UPLOADS_DIR, StringComparison.InvariantCultureIgnoreCase))
                {
                    fName = fName.Substring(Utils.UPLOADS_DIR.Length + 1);
                }

                string basePrimaryPath = GetBasePrimaryPath();
                string loc = String.Format("{0}\\{1}", basePrimaryPath, fName);
                if (!IsInsideBase(basePrimaryPath, loc) || !File.Exists(loc))
                {
                    err_flag = 1;
                    // On failure the returned bytes are the UTF-8 message text, so only err_flag
                    // tells content from error.
                    return Encoding.UTF8.GetBytes("Файл не существует");
                }
                FileStream file = new FileStream(loc, FileMode.Open, FileAccess.Read, FileShare.Read);
                byte[] bytes = new byte[file.Length];
                file.Read(bytes, 0, bytes.Length);
                file.Close();
                err_flag = 0;
                return bytes;
            }
            catch (Exception ex)
            {
                Logger.Error(String.Format("Ошибка отдачи файла {0}. ", fName), ex);
                err_flag = 1;
                return Encoding.UTF8.GetBytes(ex.Message);
            }
        }
    }
}
