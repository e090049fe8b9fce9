using System;
using System.ComponentModel;
using System.Web;
using System.Web.Services;

namespace NorveVia
{
    /// <summary>
    /// Класс, подержки операции с содержимым каталога uplods, с учетом вложенных каталогов
    /// </summary>
    [WebService(Namespace = "http://www.uploads.example/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class UploadService : WebService
    {
        private const string USEWCF_SETTING = "UseWcf";

        /// <summary>
        /// Reread on every call. A missing setting or one that does not parse selects WCF; only a
        /// value that parses as false uses the local disk.
        /// </summary>
        protected bool UseWcf
        {
            get
            {
                try
                {
                    return Boolean.Parse(Utils.GetSetting(USEWCF_SETTING));
                }
                catch
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns a fixed string, which makes it usable as a reachability check.
        /// </summary>
        [WebMethod]
        public string Test()
        {
            return "Upload Service Success";
        }

        /// <summary>
        /// Загружает файлы.
        /// Метод умеет создавать тверую структуру каталогов 
        /// </summary>
        /// <param name="fName">Имя файла. Косая черта в качестве разделителя</param>
        /// <param name="data">Данные файла</param>
        /// <param name="err_flag">Флаг ошибки</param>
        [WebMethod]
        public string UploadFile(string fName, byte[] data, out byte err_flag)
        {
            if (UseWcf)
                return WCFService.UploadFile(fName, data, out err_flag);
            return FileService.UploadFile(fName, data, out err_flag);
        }

        /// <summary>
        /// Загружает несколько файлов.
        /// Метод умеет создавать тверую структуру каталогов 
        /// </summary>
        /// <param name="fNames">Имена файлов. Косая черта в качестве разделителя</param>
        /// <param name="filesData">Данные файлов</param>
        /// <param name="err_flags">Флаги ошибки</param>
        [WebMethod]
        public string[] UploadMultiFile(string[] fNames, byte[][] filesData, out byte[] err_flags)
        {
            if (UseWcf)
                return WCFService.UploadMultiFile(fNames, filesData, out err_flags);
            return FileService.UploadMultiFile(fNames, filesData, out err_flags);
        }

        /// <summary>
        /// Удаляет файл
        /// </summary>
        /// <param name="fName">Имя файла</param>
        /// <param name="err_flag">Флаг ошибки</param>
        [WebMethod]
        public string RemoveFile(string fName, out byte err_flag)
        {
            // With WCF active, removal does nothing and always reports success.
            if (UseWcf)
                return WCFService.RemoveFile(fName, out err_flag);
            return FileService.RemoveFile(fName, out err_flag);
        }

        /// <summary>
        /// Дает загрузку файла
        /// </summary>
        /// <param name="fName">Имя файла</param>
        /// <param name="err_flag">Флаг ошибки</param>
        [WebMethod]
        public byte[] GetFile(string fName, out byte err_flag)
        {
            // On failure either backend returns the error message as UTF-8 bytes, with err_flag 1.
            if (UseWcf)
                return WCFService.GetFile(fName, out err_flag);
            return FileService.GetFile(fName, out err_flag);
        }
    }
}
